// Stand-in for the engineering host's export/import options, shared by every object that writes or reads its
// XML document (Export(FileInfo, ExportOptions) / Import(FileInfo, ImportOptions)).
namespace Siemens.Engineering
{
    public enum ExportOptions
    {
        None,
        WithDefaults,
    }

    /// <summary>None refuses to replace an object of the same name; Override replaces it.</summary>
    public enum ImportOptions
    {
        None,
        Override,
    }
}
