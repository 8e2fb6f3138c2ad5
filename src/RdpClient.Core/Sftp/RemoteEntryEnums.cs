/*
 * Kinds of remote entry, and the columns a remote listing sorts by.
 */
namespace RdpClient.Core.Sftp;

public enum RemoteEntryKind
{
    File = 0,
    Directory = 1,
    SymbolicLink = 2,
    Other = 3
}

public enum RemoteSortColumn
{
    Name = 0,
    Size = 1,
    Modified = 2,
    Type = 3
}
