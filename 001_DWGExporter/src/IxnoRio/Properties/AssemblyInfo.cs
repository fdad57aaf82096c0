using System.Runtime.CompilerServices;

namespace IxnoRio.Properties
{
    internal class AssemblyInfo
    {
    }
}
