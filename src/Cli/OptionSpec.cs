/*
 * Immutable description of one option: its flag text, whether Parse reads the next argument as its
 * value, and the message used to reject it.
 */
namespace BrataDex.Cli
{
    internal sealed class OptionSpec
    {
        public OptionSpec(string flag, bool takesValue, string rejectionMessage)
        {
            Flag = flag;
            TakesValue = takesValue;
            RejectionMessage = rejectionMessage;
        }

        public string Flag { get; private set; }

        public bool TakesValue { get; private set; }

        public string RejectionMessage { get; private set; }
    }
}
