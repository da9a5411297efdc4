/*
 * Contract for showing a message as a long or short alert.
 */
namespace AlveNex.Interfaces
{
    public interface IMessage
    {
        void LongAlert(string message);
        void ShortAlert(string message);
    }
}
