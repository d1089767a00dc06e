// Stand-in for CSJ2K's CSJ2K.j2k.util.ParameterList: the codec's named options.
using System.Collections.Generic;

namespace CSJ2K.j2k.util
{
    public class ParameterList : Dictionary<string, string>
    {
    }
}
