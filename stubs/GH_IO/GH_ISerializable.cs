// Stand-in for the Grasshopper SDK (GH_IO): only the members NorraZo calls; not the real SDK.
using GH_IO.Serialization;

namespace GH_IO;

public interface GH_ISerializable
{
    bool Write(GH_IWriter writer);
    bool Read(GH_IReader reader);
}
