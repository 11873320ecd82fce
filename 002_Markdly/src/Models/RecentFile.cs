/*
 * Recent-files entry: path, display name and Unix-millisecond add time.
 */
namespace Markdly.Models
{
    public sealed class RecentFile
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public long Timestamp { get; set; }
    }
}
