/*
 * Stand-in for Autodesk's NWCreate runtime (nwcreate_22.dll): the scene, group, geometry,
 * transform, material, property and error-handler entry points that the Selection Export add-in
 * declares in NativeNwcInterop.cs, plus LoadLibraryExW (kernel32) so that, under Mono, the
 * add-in's NativeNwcRuntime can load this library through a dllmap.
 *
 * Build (an ELF shared object, deliberately named like the Windows runtime so that
 * NativeNwcRuntime.ResolveRuntimePath finds it):
 *     gcc -shared -fPIC -O2 -Wl,-soname,nwcreate_22.dll -o nwcreate_22.dll nwcreate.c -ldl
 * The soname lets a later dlopen("nwcreate_22.dll") by Mono's DllImport find the copy that
 * LoadLibraryExW already loaded, even when it lies in the parent folder of the assembly.
 *
 * Object model. Every Create call returns a handle that owns one reference; the matching Destroy
 * call gives that reference back. Adding a node to a scene or group, or an attribute to a node,
 * takes a reference of its own, so the caller may destroy its handle right after adding it and
 * the same group or geometry may be added under several parents (instancing). Attributes are
 * shared, not copied. A property value (LiNwcData) is copied when it is added. Wide strings are
 * UTF-16 and stored as UTF-8; "internal" names arrive as 8-bit strings and are stored as given.
 *
 * Errors (null or wrong handles, calls before LiNwcApiInitialise, bad stream use, out-of-range
 * triangle indices, a group added below itself, write failures) go to the handler set with
 * LiNwcApiSetErrorHandlerWide as (severity, UTF-16 message, user data); severity 1 is a warning,
 * 2 an error. Without a handler the message goes to stderr.
 *
 * Geometry streams: between LiNwcGeometryStreamBegin and LiNwcGeometryStreamEnd, each
 * LiNwcGeometryStreamIndexedVertex adds a position and returns its 0-based index within that
 * Begin/End block; LiNwcGeometryStreamTriangleIndex adds one corner, indexing that block's
 * vertices. At End, triangles with an index outside the block and a trailing incomplete triangle
 * are dropped with an error. Only positions are kept; non-zero vertex property flags are reported
 * as a warning.
 *
 * Transforms are 16 doubles, row-major, row-vector convention: a point p maps to p x M, so the
 * translation is at indices 12 to 14. A node's transforms apply first to its own content, then the
 * parent's: world = local x T(node) x T(parent) x ... x T(root). "reverses" marks a mirroring
 * transform; the flags along a path are combined by exclusive or.
 *
 * LiNwcSceneWriteCache(scene, original, file, progress, user) writes the scene as plain UTF-8
 * text (the progress callback is accepted and not called) and returns 0 on success, 1 on a bad
 * scene handle or file name and 2 when the file cannot be written. Content:
 *
 *     NWC-STANDIN 1
 *     # ...                 comment lines describing this format (ignored by readers)
 *     original <name>       the original file name given to LiNwcSceneWriteCache
 *     units <code> <name>   linear units from LiNwcSceneSetLinearUnits (2 = millimetres)
 *     up <x> <y> <z>        world up vector, when set
 *     front <x> <y> <z>     world front vector, when set
 *     node <id> <parent> <def> <kind> <name> <class user name> <class internal name> <flags>
 *     transform <id> <reverses> <m0> ... <m15>
 *     material <id> <diffuse r g b> <ambient r g b> <transparency>
 *     category <id> <name> <class user name> <class internal name>
 *     property <id> <user name> <internal name> <value>
 *     geometry <id> <vertex count> <triangle count> <reverses> <w0> ... <w15>
 *     triangle <id> <x1> <y1> <z1> <x2> <y2> <z2> <x3> <y3> <z3>
 *     end <node count> <geometry count> <triangle count>
 *
 * Fields are separated by one tab. In text fields a backslash, tab, line feed and carriage return
 * are written as \\, \t, \n and \r. Numbers use a '.' decimal point; a material value never set
 * is written as '-'. The node tree is written depth first from the scene's root nodes; a node
 * added under several parents is written once under each, with a new <id> every time and the
 * same <def> (so reuse stays visible). <parent> is 0 for a root node. <kind> is "group" or
 * "geometry"; <flags> is a comma-separated subset of insert, composite, collection, automerge,
 * or '-'. transform, material, category and property lines follow their node line in the order
 * the attributes were added; property lines belong to the category line before them. For a
 * geometry node, <w0>..<w15> is the accumulated world matrix and <reverses> the combined
 * mirroring flag; the triangle lines give its triangles in stream order with vertices already
 * transformed into world coordinates, in the scene's units. The end line counts the written
 * node, geometry and triangle lines.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <locale.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define MAGIC 0x4e574353u

enum kind { K_SCENE = 1, K_GROUP, K_GEOMETRY, K_STREAM, K_TRANSFORM, K_MATERIAL, K_PROPERTIES, K_DATA };

typedef void (*error_callback)(int severity, const uint16_t *message, void *user);

typedef struct obj
{
    uint32_t magic;
    int kind;
    int refs;
} obj;

typedef struct property
{
    char *user_name;
    char *internal_name;
    char *value;
} property;

/* Transform, material and property category share one record; kind says which part is used. */
typedef struct attribute
{
    obj h;
    char *name;
    char *class_user;
    char *class_internal;
    double matrix[16];
    int reverses;
    double diffuse[3], ambient[3], transparency;
    int has_diffuse, has_ambient, has_transparency;
    property *props;
    int prop_count, prop_cap;
} attribute;

/* Groups and geometry are both nodes. */
typedef struct node
{
    obj h;
    char *name;
    char *class_user;
    char *class_internal;
    int auto_merge, insert, composite, collection;
    attribute **attrs;
    int attr_count, attr_cap;
    struct node **children;
    int child_count, child_cap;
    double *verts; /* x, y, z per vertex */
    int vert_count, vert_cap;
    int *indices;
    int index_count, index_cap;
    int stream_open;
    unsigned write_pass;
    int def_id;
} node;

typedef struct stream
{
    obj h;
    node *geometry;
    int begun;
    int block_vertex_start;
    int block_index_start;
} stream;

typedef struct scene
{
    obj h;
    node **roots;
    int root_count, root_cap;
    int units, has_units;
    double up[3], front[3];
    int has_up, has_front;
} scene;

typedef struct data
{
    obj h;
    char *value;
} data;

static error_callback g_handler;
static void *g_handler_user;
static int g_initialised;
static unsigned g_write_pass;

/* ---- strings ---------------------------------------------------------------------------- */

static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0, o = 0;
    char *out;
    if (!s) return strdup("");
    while (s[n]) n++;
    out = malloc(n * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800)
        {
            out[o++] = (char)(0xC0 | (c >> 6));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[o++] = (char)(0xE0 | (c >> 12));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[o++] = (char)(0xF0 | (c >> 18));
            out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

/* UTF-8 to a fresh UTF-16 string; bytes that are not valid UTF-8 become U+FFFD. */
static uint16_t *utf8_to_utf16(const char *s)
{
    size_t n = strlen(s), o = 0, i = 0;
    uint16_t *out = malloc((n + 1) * sizeof(uint16_t));
    if (!out) return NULL;
    while (i < n)
    {
        unsigned char b = (unsigned char)s[i];
        uint32_t c;
        int extra = b < 0x80 ? 0 : (b & 0xE0) == 0xC0 ? 1 : (b & 0xF0) == 0xE0 ? 2 : (b & 0xF8) == 0xF0 ? 3 : -1;
        for (int k = 1; extra > 0 && k <= extra && i + k < n; k++)
            if (((unsigned char)s[i + k] & 0xC0) != 0x80) extra = -1;
        if (extra < 0 || i + extra >= n)
        {
            out[o++] = 0xFFFD;
            i++;
            continue;
        }
        c = extra == 0 ? b : (b & (0x3F >> extra));
        for (int k = 1; k <= extra; k++)
            c = (c << 6) | ((unsigned char)s[i + k] & 0x3F);
        i += extra + 1;
        if (c >= 0x10000)
        {
            c -= 0x10000;
            out[o++] = (uint16_t)(0xD800 + (c >> 10));
            out[o++] = (uint16_t)(0xDC00 + (c & 0x3FF));
        }
        else
            out[o++] = (uint16_t)c;
    }
    out[o] = 0;
    return out;
}

static char *copy_narrow(const char *s)
{
    return strdup(s ? s : "");
}

static void replace_string(char **slot, char *value)
{
    free(*slot);
    *slot = value;
}

/* ---- errors ----------------------------------------------------------------------------- */

static void report(int severity, const char *format, ...)
{
    char text[1024];
    va_list args;
    va_start(args, format);
    vsnprintf(text, sizeof text, format, args);
    va_end(args);
    if (g_handler)
    {
        uint16_t *wide = utf8_to_utf16(text);
        if (wide)
        {
            g_handler(severity, wide, g_handler_user);
            free(wide);
        }
    }
    else
        fprintf(stderr, "nwcreate stand-in (severity %d): %s\n", severity, text);
}

#define SEVERITY_ERROR 2
#define SEVERITY_WARNING 1

static obj *check(void *handle, int kind, const char *function, const char *what)
{
    obj *o = handle;
    if (!o || o->magic != MAGIC || o->kind != kind || o->refs <= 0)
    {
        report(SEVERITY_ERROR, "%s: %s is not a valid %s handle.", function, handle ? "the handle" : "a null handle", what);
        return NULL;
    }
    return o;
}

static node *check_node(void *handle, const char *function)
{
    obj *o = handle;
    if (!o || o->magic != MAGIC || (o->kind != K_GROUP && o->kind != K_GEOMETRY) || o->refs <= 0)
    {
        report(SEVERITY_ERROR, "%s: %s is not a valid node handle.", function, handle ? "the handle" : "a null handle");
        return NULL;
    }
    return (node *)o;
}

static attribute *check_attribute(void *handle, const char *function)
{
    obj *o = handle;
    if (!o || o->magic != MAGIC || (o->kind != K_TRANSFORM && o->kind != K_MATERIAL && o->kind != K_PROPERTIES) || o->refs <= 0)
    {
        report(SEVERITY_ERROR, "%s: %s is not a valid attribute handle.", function, handle ? "the handle" : "a null handle");
        return NULL;
    }
    return (attribute *)o;
}

static void *create(size_t size, int kind, const char *function)
{
    obj *o;
    if (!g_initialised)
    {
        report(SEVERITY_ERROR, "%s: LiNwcApiInitialise has not been called.", function);
        return NULL;
    }
    o = calloc(1, size);
    if (!o)
    {
        report(SEVERITY_ERROR, "%s: out of memory.", function);
        return NULL;
    }
    o->magic = MAGIC;
    o->kind = kind;
    o->refs = 1;
    return o;
}

/* Grows *items (of *cap elements of size bytes) to hold count + 1 elements. */
static int grow(void **items, int *cap, int count, size_t size)
{
    if (count < *cap) return 1;
    int next = *cap ? *cap * 2 : 8;
    void *bigger = realloc(*items, (size_t)next * size);
    if (!bigger)
    {
        report(SEVERITY_ERROR, "out of memory.");
        return 0;
    }
    *items = bigger;
    *cap = next;
    return 1;
}

static void release(obj *o);

static void free_node(node *n)
{
    for (int i = 0; i < n->child_count; i++) release(&n->children[i]->h);
    for (int i = 0; i < n->attr_count; i++) release(&n->attrs[i]->h);
    free(n->children);
    free(n->attrs);
    free(n->verts);
    free(n->indices);
    free(n->name);
    free(n->class_user);
    free(n->class_internal);
}

static void free_attribute(attribute *a)
{
    for (int i = 0; i < a->prop_count; i++)
    {
        free(a->props[i].user_name);
        free(a->props[i].internal_name);
        free(a->props[i].value);
    }
    free(a->props);
    free(a->name);
    free(a->class_user);
    free(a->class_internal);
}

static void release(obj *o)
{
    if (!o || --o->refs > 0) return;
    switch (o->kind)
    {
    case K_SCENE:
    {
        scene *s = (scene *)o;
        for (int i = 0; i < s->root_count; i++) release(&s->roots[i]->h);
        free(s->roots);
        break;
    }
    case K_GROUP:
    case K_GEOMETRY:
        free_node((node *)o);
        break;
    case K_STREAM:
        release(&((stream *)o)->geometry->h);
        break;
    case K_TRANSFORM:
    case K_MATERIAL:
    case K_PROPERTIES:
        free_attribute((attribute *)o);
        break;
    case K_DATA:
        free(((data *)o)->value);
        break;
    }
    o->magic = 0;
    free(o);
}

static void destroy(void *handle, int kind, const char *function, const char *what)
{
    obj *o = check(handle, kind, function, what);
    if (o) release(o);
}

/* ---- loader (kernel32 replacement) ------------------------------------------------------ */

EXPORT void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags)
{
    (void)file;
    (void)flags;
    char *narrow = utf16_to_utf8(path);
    void *handle;
    if (!narrow)
    {
        errno = ENOMEM;
        return NULL;
    }
    handle = dlopen(narrow, RTLD_NOW | RTLD_LOCAL);
    if (!handle)
    {
        fprintf(stderr, "LoadLibraryExW stand-in: %s\n", dlerror());
        if (!errno) errno = ENOENT;
    }
    free(narrow);
    return handle;
}

/* ---- API life cycle ---------------------------------------------------------------------- */

EXPORT void LiNwcApiErrorInitialise(void)
{
    g_handler = NULL;
    g_handler_user = NULL;
}

EXPORT void LiNwcApiErrorTerminate(void)
{
    g_handler = NULL;
    g_handler_user = NULL;
}

EXPORT int LiNwcApiInitialise(void)
{
    g_initialised++;
    return 0;
}

EXPORT void LiNwcApiTerminate(void)
{
    if (g_initialised > 0) g_initialised--;
    else report(SEVERITY_WARNING, "LiNwcApiTerminate: the API was not initialised.");
}

EXPORT void LiNwcApiSetErrorHandlerWide(error_callback handler, void *user)
{
    g_handler = handler;
    g_handler_user = user;
}

/* ---- scene ----------------------------------------------------------------------------- */

EXPORT void *LiNwcSceneCreate(void)
{
    return create(sizeof(scene), K_SCENE, "LiNwcSceneCreate");
}

EXPORT void LiNwcSceneDestroy(void *handle)
{
    destroy(handle, K_SCENE, "LiNwcSceneDestroy", "scene");
}

EXPORT void LiNwcSceneAddNode(void *scene_handle, void *node_handle)
{
    scene *s = (scene *)check(scene_handle, K_SCENE, "LiNwcSceneAddNode", "scene");
    node *n = check_node(node_handle, "LiNwcSceneAddNode");
    if (!s || !n) return;
    if (!grow((void **)&s->roots, &s->root_cap, s->root_count, sizeof(node *))) return;
    n->h.refs++;
    s->roots[s->root_count++] = n;
}

EXPORT void LiNwcSceneSetLinearUnits(void *handle, int units)
{
    scene *s = (scene *)check(handle, K_SCENE, "LiNwcSceneSetLinearUnits", "scene");
    if (!s) return;
    s->units = units;
    s->has_units = 1;
}

EXPORT void LiNwcSceneSetWorldUpVector(void *handle, double x, double y, double z)
{
    scene *s = (scene *)check(handle, K_SCENE, "LiNwcSceneSetWorldUpVector", "scene");
    if (!s) return;
    s->up[0] = x;
    s->up[1] = y;
    s->up[2] = z;
    s->has_up = 1;
}

EXPORT void LiNwcSceneSetWorldFrontVector(void *handle, double x, double y, double z)
{
    scene *s = (scene *)check(handle, K_SCENE, "LiNwcSceneSetWorldFrontVector", "scene");
    if (!s) return;
    s->front[0] = x;
    s->front[1] = y;
    s->front[2] = z;
    s->has_front = 1;
}

/* ---- groups and nodes -------------------------------------------------------------------- */

EXPORT void *LiNwcGroupCreate(void)
{
    node *n = create(sizeof(node), K_GROUP, "LiNwcGroupCreate");
    if (n) n->auto_merge = 1;
    return n;
}

EXPORT void LiNwcGroupDestroy(void *handle)
{
    destroy(handle, K_GROUP, "LiNwcGroupDestroy", "group");
}

/* True when target is root or lies anywhere below it. */
static int contains(node *root, node *target)
{
    if (root == target) return 1;
    for (int i = 0; i < root->child_count; i++)
        if (contains(root->children[i], target)) return 1;
    return 0;
}

EXPORT void LiNwcGroupAddNode(void *group_handle, void *node_handle)
{
    node *g = (node *)check(group_handle, K_GROUP, "LiNwcGroupAddNode", "group");
    node *n = check_node(node_handle, "LiNwcGroupAddNode");
    if (!g || !n) return;
    if (contains(n, g))
    {
        report(SEVERITY_ERROR, "LiNwcGroupAddNode: adding '%s' below '%s' would make a cycle.", n->name ? n->name : "", g->name ? g->name : "");
        return;
    }
    if (!grow((void **)&g->children, &g->child_cap, g->child_count, sizeof(node *))) return;
    n->h.refs++;
    g->children[g->child_count++] = n;
}

EXPORT void LiNwcGroupSetInsert(void *handle, uint8_t value)
{
    node *g = (node *)check(handle, K_GROUP, "LiNwcGroupSetInsert", "group");
    if (g) g->insert = value != 0;
}

EXPORT void LiNwcGroupSetComposite(void *handle, uint8_t value)
{
    node *g = (node *)check(handle, K_GROUP, "LiNwcGroupSetComposite", "group");
    if (g) g->composite = value != 0;
}

EXPORT void LiNwcGroupSetCollection(void *handle, uint8_t value)
{
    node *g = (node *)check(handle, K_GROUP, "LiNwcGroupSetCollection", "group");
    if (g) g->collection = value != 0;
}

EXPORT void LiNwcNodeSetName(void *handle, const uint16_t *name)
{
    node *n = check_node(handle, "LiNwcNodeSetName");
    if (n) replace_string(&n->name, utf16_to_utf8(name));
}

EXPORT void LiNwcNodeSetClassName(void *handle, const uint16_t *user_name, const char *internal_name)
{
    node *n = check_node(handle, "LiNwcNodeSetClassName");
    if (!n) return;
    replace_string(&n->class_user, utf16_to_utf8(user_name));
    replace_string(&n->class_internal, copy_narrow(internal_name));
}

EXPORT void LiNwcNodeSetEnableAutoMerge(void *handle, uint8_t enabled)
{
    node *n = check_node(handle, "LiNwcNodeSetEnableAutoMerge");
    if (n) n->auto_merge = enabled != 0;
}

EXPORT void LiNwcNodeAddAttribute(void *node_handle, void *attribute_handle)
{
    node *n = check_node(node_handle, "LiNwcNodeAddAttribute");
    attribute *a = check_attribute(attribute_handle, "LiNwcNodeAddAttribute");
    if (!n || !a) return;
    if (!grow((void **)&n->attrs, &n->attr_cap, n->attr_count, sizeof(attribute *))) return;
    a->h.refs++;
    n->attrs[n->attr_count++] = a;
}

/* ---- geometry ---------------------------------------------------------------------------- */

EXPORT void *LiNwcGeometryCreate(void)
{
    node *n = create(sizeof(node), K_GEOMETRY, "LiNwcGeometryCreate");
    if (n) n->auto_merge = 1;
    return n;
}

EXPORT void LiNwcGeometryDestroy(void *handle)
{
    destroy(handle, K_GEOMETRY, "LiNwcGeometryDestroy", "geometry");
}

EXPORT void *LiNwcGeometryOpenStream(void *handle)
{
    node *g = (node *)check(handle, K_GEOMETRY, "LiNwcGeometryOpenStream", "geometry");
    stream *s;
    if (!g) return NULL;
    if (g->stream_open)
    {
        report(SEVERITY_ERROR, "LiNwcGeometryOpenStream: the geometry already has an open stream.");
        return NULL;
    }
    s = create(sizeof(stream), K_STREAM, "LiNwcGeometryOpenStream");
    if (!s) return NULL;
    g->h.refs++;
    g->stream_open = 1;
    s->geometry = g;
    return s;
}

static void end_block(stream *s, const char *function)
{
    node *g = s->geometry;
    int block_vertices = g->vert_count - s->block_vertex_start;
    int start = s->block_index_start, kept = start, dropped = 0;
    int whole = start + (g->index_count - start) / 3 * 3;
    if (whole != g->index_count)
        report(SEVERITY_ERROR, "%s: %d trailing triangle indices do not make a whole triangle and were dropped.", function, g->index_count - whole);
    for (int i = start; i < whole; i += 3)
    {
        int ok = 1;
        for (int k = 0; k < 3; k++)
        {
            int local = g->indices[i + k] - s->block_vertex_start;
            if (local < 0 || local >= block_vertices) ok = 0;
        }
        if (!ok)
        {
            dropped++;
            continue;
        }
        memmove(&g->indices[kept], &g->indices[i], 3 * sizeof(int));
        kept += 3;
    }
    if (dropped)
        report(SEVERITY_ERROR, "%s: %d triangles index a vertex outside the %d vertices of their block and were dropped.", function, dropped, block_vertices);
    g->index_count = kept;
    s->begun = 0;
}

EXPORT void LiNwcGeometryCloseStream(void *geometry_handle, void *stream_handle)
{
    node *g = (node *)check(geometry_handle, K_GEOMETRY, "LiNwcGeometryCloseStream", "geometry");
    stream *s = (stream *)check(stream_handle, K_STREAM, "LiNwcGeometryCloseStream", "stream");
    if (!g || !s) return;
    if (s->geometry != g)
    {
        report(SEVERITY_ERROR, "LiNwcGeometryCloseStream: the stream belongs to another geometry.");
        return;
    }
    if (s->begun)
    {
        report(SEVERITY_WARNING, "LiNwcGeometryCloseStream: the stream was closed without LiNwcGeometryStreamEnd; the block was ended.");
        end_block(s, "LiNwcGeometryCloseStream");
    }
    g->stream_open = 0;
    release(&s->h);
}

EXPORT void LiNwcGeometryStreamBegin(void *handle, uint32_t vertex_properties)
{
    stream *s = (stream *)check(handle, K_STREAM, "LiNwcGeometryStreamBegin", "stream");
    if (!s) return;
    if (s->begun)
    {
        report(SEVERITY_ERROR, "LiNwcGeometryStreamBegin: the previous block was not ended.");
        return;
    }
    if (vertex_properties != 0)
        report(SEVERITY_WARNING, "LiNwcGeometryStreamBegin: vertex properties 0x%x are not kept; only positions are stored.", vertex_properties);
    s->begun = 1;
    s->block_vertex_start = s->geometry->vert_count;
    s->block_index_start = s->geometry->index_count;
}

EXPORT int LiNwcGeometryStreamIndexedVertex(void *handle, double x, double y, double z)
{
    stream *s = (stream *)check(handle, K_STREAM, "LiNwcGeometryStreamIndexedVertex", "stream");
    node *g;
    if (!s) return -1;
    if (!s->begun)
    {
        report(SEVERITY_ERROR, "LiNwcGeometryStreamIndexedVertex: called outside LiNwcGeometryStreamBegin/End.");
        return -1;
    }
    g = s->geometry;
    if (g->vert_count >= g->vert_cap)
    {
        int next = g->vert_cap ? g->vert_cap * 2 : 64;
        double *bigger = realloc(g->verts, (size_t)next * 3 * sizeof(double));
        if (!bigger)
        {
            report(SEVERITY_ERROR, "LiNwcGeometryStreamIndexedVertex: out of memory.");
            return -1;
        }
        g->verts = bigger;
        g->vert_cap = next;
    }
    g->verts[g->vert_count * 3] = x;
    g->verts[g->vert_count * 3 + 1] = y;
    g->verts[g->vert_count * 3 + 2] = z;
    g->vert_count++;
    return g->vert_count - 1 - s->block_vertex_start;
}

EXPORT void LiNwcGeometryStreamTriangleIndex(void *handle, int index)
{
    stream *s = (stream *)check(handle, K_STREAM, "LiNwcGeometryStreamTriangleIndex", "stream");
    node *g;
    if (!s) return;
    if (!s->begun)
    {
        report(SEVERITY_ERROR, "LiNwcGeometryStreamTriangleIndex: called outside LiNwcGeometryStreamBegin/End.");
        return;
    }
    g = s->geometry;
    if (!grow((void **)&g->indices, &g->index_cap, g->index_count, sizeof(int))) return;
    g->indices[g->index_count++] = s->block_vertex_start + index;
}

EXPORT void LiNwcGeometryStreamEnd(void *handle)
{
    stream *s = (stream *)check(handle, K_STREAM, "LiNwcGeometryStreamEnd", "stream");
    if (!s) return;
    if (!s->begun)
    {
        report(SEVERITY_ERROR, "LiNwcGeometryStreamEnd: no block was begun.");
        return;
    }
    end_block(s, "LiNwcGeometryStreamEnd");
}

/* ---- attributes -------------------------------------------------------------------------- */

EXPORT void *LiNwcTransformCreateAffine(const double *matrix, uint8_t reverses)
{
    attribute *a;
    if (!matrix)
    {
        report(SEVERITY_ERROR, "LiNwcTransformCreateAffine: the matrix is null.");
        return NULL;
    }
    a = create(sizeof(attribute), K_TRANSFORM, "LiNwcTransformCreateAffine");
    if (!a) return NULL;
    memcpy(a->matrix, matrix, sizeof a->matrix);
    a->reverses = reverses != 0;
    return a;
}

EXPORT void LiNwcTransformDestroy(void *handle)
{
    destroy(handle, K_TRANSFORM, "LiNwcTransformDestroy", "transform");
}

EXPORT void *LiNwcMaterialCreate(void)
{
    return create(sizeof(attribute), K_MATERIAL, "LiNwcMaterialCreate");
}

EXPORT void LiNwcMaterialDestroy(void *handle)
{
    destroy(handle, K_MATERIAL, "LiNwcMaterialDestroy", "material");
}

EXPORT void LiNwcMaterialSetDiffuseColor(void *handle, double r, double g, double b)
{
    attribute *a = (attribute *)check(handle, K_MATERIAL, "LiNwcMaterialSetDiffuseColor", "material");
    if (!a) return;
    a->diffuse[0] = r;
    a->diffuse[1] = g;
    a->diffuse[2] = b;
    a->has_diffuse = 1;
}

EXPORT void LiNwcMaterialSetAmbientColor(void *handle, double r, double g, double b)
{
    attribute *a = (attribute *)check(handle, K_MATERIAL, "LiNwcMaterialSetAmbientColor", "material");
    if (!a) return;
    a->ambient[0] = r;
    a->ambient[1] = g;
    a->ambient[2] = b;
    a->has_ambient = 1;
}

EXPORT void LiNwcMaterialSetTransparency(void *handle, double transparency)
{
    attribute *a = (attribute *)check(handle, K_MATERIAL, "LiNwcMaterialSetTransparency", "material");
    if (!a) return;
    a->transparency = transparency;
    a->has_transparency = 1;
}

EXPORT void *LiNwcPropertyAttributeCreate(void)
{
    return create(sizeof(attribute), K_PROPERTIES, "LiNwcPropertyAttributeCreate");
}

EXPORT void LiNwcPropertyAttributeDestroy(void *handle)
{
    destroy(handle, K_PROPERTIES, "LiNwcPropertyAttributeDestroy", "property attribute");
}

EXPORT void LiNwcPropertyAttributeAddProperty(void *handle, const uint16_t *user_name, const char *internal_name, void *value)
{
    attribute *a = (attribute *)check(handle, K_PROPERTIES, "LiNwcPropertyAttributeAddProperty", "property attribute");
    data *d = (data *)check(value, K_DATA, "LiNwcPropertyAttributeAddProperty", "data");
    property *p;
    if (!a || !d) return;
    if (!grow((void **)&a->props, &a->prop_cap, a->prop_count, sizeof(property))) return;
    p = &a->props[a->prop_count++];
    p->user_name = utf16_to_utf8(user_name);
    p->internal_name = copy_narrow(internal_name);
    p->value = copy_narrow(d->value);
}

EXPORT void LiNwcAttributeSetName(void *handle, const uint16_t *name)
{
    attribute *a = check_attribute(handle, "LiNwcAttributeSetName");
    if (a) replace_string(&a->name, utf16_to_utf8(name));
}

EXPORT void LiNwcAttributeSetClassName(void *handle, const uint16_t *user_name, const char *internal_name)
{
    attribute *a = check_attribute(handle, "LiNwcAttributeSetClassName");
    if (!a) return;
    replace_string(&a->class_user, utf16_to_utf8(user_name));
    replace_string(&a->class_internal, copy_narrow(internal_name));
}

EXPORT void *LiNwcDataCreate(void)
{
    return create(sizeof(data), K_DATA, "LiNwcDataCreate");
}

EXPORT void LiNwcDataDestroy(void *handle)
{
    destroy(handle, K_DATA, "LiNwcDataDestroy", "data");
}

EXPORT void LiNwcDataSetWideString(void *handle, const uint16_t *value)
{
    data *d = (data *)check(handle, K_DATA, "LiNwcDataSetWideString", "data");
    if (d) replace_string(&d->value, utf16_to_utf8(value));
}

/* ---- writing ----------------------------------------------------------------------------- */

typedef struct writer
{
    FILE *f;
    int next_id;
    int next_def;
    long nodes, geometries, triangles;
} writer;

static void put_text(FILE *f, const char *s)
{
    fputc('\t', f);
    for (; s && *s; s++)
    {
        switch (*s)
        {
        case '\\': fputs("\\\\", f); break;
        case '\t': fputs("\\t", f); break;
        case '\n': fputs("\\n", f); break;
        case '\r': fputs("\\r", f); break;
        default: fputc(*s, f);
        }
    }
}

static void put_number(FILE *f, double v)
{
    if (v == 0) v = 0; /* no "-0" */
    fprintf(f, "\t%.15g", v);
}

static void put_optional(FILE *f, int has, const double *v, int count)
{
    for (int i = 0; i < count; i++)
    {
        if (has) put_number(f, v[i]);
        else fputs("\t-", f);
    }
}

/* out = a x b, row-major 4x4. */
static void multiply(const double *a, const double *b, double *out)
{
    double r[16];
    for (int row = 0; row < 4; row++)
        for (int col = 0; col < 4; col++)
        {
            double sum = 0;
            for (int k = 0; k < 4; k++) sum += a[row * 4 + k] * b[k * 4 + col];
            r[row * 4 + col] = sum;
        }
    memcpy(out, r, sizeof r);
}

static void write_node(writer *w, node *n, int parent, const double *parent_world, int parent_reverses)
{
    FILE *f = w->f;
    int id = ++w->next_id;
    double world[16], local[16] = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    int reverses = parent_reverses;

    if (n->write_pass != g_write_pass)
    {
        n->write_pass = g_write_pass;
        n->def_id = ++w->next_def;
    }
    w->nodes++;
    fprintf(f, "node\t%d\t%d\t%d\t%s", id, parent, n->def_id, n->h.kind == K_GROUP ? "group" : "geometry");
    put_text(f, n->name);
    put_text(f, n->class_user);
    put_text(f, n->class_internal);
    {
        const char *names[] = { "insert", "composite", "collection", "automerge" };
        int values[] = { n->insert, n->composite, n->collection, n->auto_merge };
        int any = 0;
        fputc('\t', f);
        for (int i = 0; i < 4; i++)
            if (values[i])
            {
                fprintf(f, "%s%s", any ? "," : "", names[i]);
                any = 1;
            }
        if (!any) fputc('-', f);
    }
    fputc('\n', f);

    for (int i = 0; i < n->attr_count; i++)
    {
        attribute *a = n->attrs[i];
        if (a->h.kind == K_TRANSFORM)
        {
            /* Transforms apply in the order they were added, before the parent's. */
            multiply(local, a->matrix, local);
            reverses ^= a->reverses;
            fprintf(f, "transform\t%d\t%d", id, a->reverses);
            for (int k = 0; k < 16; k++) put_number(f, a->matrix[k]);
            fputc('\n', f);
        }
        else if (a->h.kind == K_MATERIAL)
        {
            fprintf(f, "material\t%d", id);
            put_optional(f, a->has_diffuse, a->diffuse, 3);
            put_optional(f, a->has_ambient, a->ambient, 3);
            put_optional(f, a->has_transparency, &a->transparency, 1);
            fputc('\n', f);
        }
        else
        {
            fprintf(f, "category\t%d", id);
            put_text(f, a->name);
            put_text(f, a->class_user);
            put_text(f, a->class_internal);
            fputc('\n', f);
            for (int k = 0; k < a->prop_count; k++)
            {
                fprintf(f, "property\t%d", id);
                put_text(f, a->props[k].user_name);
                put_text(f, a->props[k].internal_name);
                put_text(f, a->props[k].value);
                fputc('\n', f);
            }
        }
    }
    multiply(local, parent_world, world);

    if (n->h.kind == K_GEOMETRY)
    {
        int triangles = n->index_count / 3;
        w->geometries++;
        fprintf(f, "geometry\t%d\t%d\t%d\t%d", id, n->vert_count, triangles, reverses);
        for (int k = 0; k < 16; k++) put_number(f, world[k]);
        fputc('\n', f);
        for (int t = 0; t < triangles; t++)
        {
            fprintf(f, "triangle\t%d", id);
            for (int c = 0; c < 3; c++)
            {
                const double *p = &n->verts[n->indices[t * 3 + c] * 3];
                for (int axis = 0; axis < 3; axis++)
                    put_number(f, p[0] * world[axis] + p[1] * world[4 + axis] + p[2] * world[8 + axis] + world[12 + axis]);
            }
            fputc('\n', f);
        }
        w->triangles += triangles;
    }

    for (int i = 0; i < n->child_count; i++) write_node(w, n->children[i], id, world, reverses);
}

static const char *const FORMAT_NOTES[] = {
    "# Navisworks cache stand-in written by the NWCreate stand-in library: plain UTF-8 text, one record",
    "# per line, fields separated by one tab. In text fields \\\\, \\t, \\n and \\r stand for a backslash,",
    "# tab, line feed and carriage return. Lines starting with '#' are comments.",
    "# original <name>: original file name. units <code> <name>: linear units (2 = millimetres).",
    "# up / front <x> <y> <z>: world up and front vectors.",
    "# node <id> <parent> <def> <kind> <name> <class user name> <class internal name> <flags>:",
    "#   one placement of a group or geometry node, depth first; parent 0 is the scene; nodes shared",
    "#   by several parents repeat with a new id and the same def; flags are insert, composite,",
    "#   collection, automerge or '-'.",
    "# transform <id> <reverses> <m0..m15>: row-major matrix, row vectors (p x M), translation at 12..14;",
    "#   world = local x T(node) x T(parent) x ... x T(root).",
    "# material <id> <diffuse r g b> <ambient r g b> <transparency>: '-' where not set.",
    "# category <id> <name> <class user name> <class internal name>: a property category; the property",
    "#   <id> <user name> <internal name> <value> lines after it belong to it.",
    "# geometry <id> <vertices> <triangles> <reverses> <w0..w15>: accumulated world matrix and mirroring.",
    "# triangle <id> <x1 y1 z1 x2 y2 z2 x3 y3 z3>: world coordinates in the scene's units, stream order.",
    "# end <nodes> <geometries> <triangles>: counts of the records above; marks a complete file.",
};

EXPORT int LiNwcSceneWriteCache(void *scene_handle, const uint16_t *original_file_name, const uint16_t *file_name, void *progress, void *user)
{
    static const double identity[16] = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    scene *s = (scene *)check(scene_handle, K_SCENE, "LiNwcSceneWriteCache", "scene");
    char *path, *original;
    writer w = { 0 };
    locale_t c_locale, previous;
    int failed;
    (void)progress;
    (void)user;

    if (!s) return 1;
    if (!file_name || !file_name[0])
    {
        report(SEVERITY_ERROR, "LiNwcSceneWriteCache: no output file name was given.");
        return 1;
    }
    path = utf16_to_utf8(file_name);
    original = utf16_to_utf8(original_file_name);
    w.f = path ? fopen(path, "wb") : NULL;
    if (!w.f)
    {
        report(SEVERITY_ERROR, "LiNwcSceneWriteCache: cannot open '%s' for writing: %s.", path ? path : "", strerror(errno));
        free(path);
        free(original);
        return 2;
    }

    /* Numbers always use '.', whatever locale the host process set. */
    c_locale = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
    previous = c_locale ? uselocale(c_locale) : (locale_t)0;
    g_write_pass++;

    fputs("NWC-STANDIN 1\n", w.f);
    for (size_t i = 0; i < sizeof FORMAT_NOTES / sizeof FORMAT_NOTES[0]; i++)
        fprintf(w.f, "%s\n", FORMAT_NOTES[i]);
    fputs("original", w.f);
    put_text(w.f, original);
    fputc('\n', w.f);
    if (s->has_units)
        fprintf(w.f, "units\t%d\t%s\n", s->units, s->units == 2 ? "millimetres" : "unknown");
    if (s->has_up)
    {
        fputs("up", w.f);
        put_optional(w.f, 1, s->up, 3);
        fputc('\n', w.f);
    }
    if (s->has_front)
    {
        fputs("front", w.f);
        put_optional(w.f, 1, s->front, 3);
        fputc('\n', w.f);
    }
    for (int i = 0; i < s->root_count; i++) write_node(&w, s->roots[i], 0, identity, 0);
    fprintf(w.f, "end\t%ld\t%ld\t%ld\n", w.nodes, w.geometries, w.triangles);

    if (c_locale)
    {
        uselocale(previous);
        freelocale(c_locale);
    }
    failed = ferror(w.f);
    if (fclose(w.f) != 0) failed = 1;
    if (failed) report(SEVERITY_ERROR, "LiNwcSceneWriteCache: writing '%s' failed.", path);
    free(path);
    free(original);
    return failed ? 2 : 0;
}
