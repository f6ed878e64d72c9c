/*
 * Defines the exception whose message is shown to the user as is.
 */
namespace ObraRa.Core.AfterEffects;

public sealed class AfterEffectsException : Exception
{
    public AfterEffectsException(string message) : base(message)
    {
    }
}
