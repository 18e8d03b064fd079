/*
 * Callback shape taking a state-variable name and its string value.
 */
namespace MediaController.MediaRenderer
{
    public delegate void StateChangedDelegate(string message, string value);
}
