/*
 * An otherwise empty YahooProvider class that holds only a nested connection-status enum.
 */
namespace Solvelin.Ace.YahooProvider
{
    public class YahooProvider
    {
        public enum ConnectionStatus
        {
            Offline,
            ReadyForConnect,
            Updated,
            Error
        }
    }
}
