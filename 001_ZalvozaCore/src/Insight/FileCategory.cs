/*
 * Nine file categories, from Video (0) to Other (8).
 */
namespace Zalvoza.Core.Insight;

public enum FileCategory
{
    Video,
    Audio,
    Image,
    Document,
    Archive,
    DiskImage,
    Installer,
    System,
    Other,
}
