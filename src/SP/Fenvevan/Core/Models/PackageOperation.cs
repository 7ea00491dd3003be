/*
 * Describes one change that PackageManager recorded: its kind, the file or feature id, the site or
 * scope name, and a note.
 */
namespace SP.Fenvevan.Core.Models
{
    public class PackageOperation
    {
        public enum Types { FileUpload, FileDelete, CreateCustomAction, RemoveCustomAction, EnableFeature, DisableFeature }

        public Types Type { get; set; }
        public string FileName { get; set; }
        public string SiteName { get; set; }
        public string Message { get; set; }
    }
}
