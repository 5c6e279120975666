// Stand-in for the shortid package, which no registry here serves. The plug-in only declares a
// field of this type and never reads it.
namespace shortid.Configuration
{
    public class GenerationOptions
    {
    }
}
