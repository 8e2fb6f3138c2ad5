/*
 * Three modes for duplicates on import; Skip is zero, the default value.
 */
namespace RdpClient.Core.Storage;

public enum ImportDuplicateMode
{
    Skip = 0,
    Replace = 1,
    KeepBoth = 2
}
