// Stand-in for CSJ2K namespaces that part 001 imports with `using` but takes no type from. A namespace only
// exists for the compiler when it holds a public type, so each holds one empty marker.
namespace CSJ2K.Color
{
    public static class NamespaceMarker
    {
    }
}

namespace CSJ2K.j2k.codestream
{
    public static class NamespaceMarker
    {
    }
}

namespace CSJ2K.j2k.codestream.reader
{
    public static class NamespaceMarker
    {
    }
}

namespace CSJ2K.j2k.decoder
{
    public static class NamespaceMarker
    {
    }
}

namespace CSJ2K.j2k.image.input
{
    public static class NamespaceMarker
    {
    }
}
