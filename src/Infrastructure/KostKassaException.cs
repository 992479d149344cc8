/*
 * Carries a message plus an OutcomeUncertain flag, which is false unless the thrower sets it.
 */
namespace RennoDex.Windows.Infrastructure;

public sealed class KostKassaException : Exception
{
    public KostKassaException(string message, bool outcomeUncertain = false) : base(message)
    {
        OutcomeUncertain = outcomeUncertain;
    }

    public bool OutcomeUncertain { get; }
}
