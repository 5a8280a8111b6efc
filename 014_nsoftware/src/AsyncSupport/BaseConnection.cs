namespace FileTransfer
{
	internal class BaseConnection
	{
	}
}
