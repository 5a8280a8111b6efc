namespace FileTransfer
{
    partial class SftpSession2 : SshSession3, ISftpRequestSender
    {
    }
}
