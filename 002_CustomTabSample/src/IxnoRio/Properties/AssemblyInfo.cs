using System.Resources;
using System.Runtime.CompilerServices;

namespace IxnoRio.Properties
{
    internal class AssemblyInfo
    {
    }
}
