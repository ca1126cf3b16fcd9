/*
 * Chains two expanders so the text produced by the first becomes the input of the second, letting
 * placeholders resolve in stages.
 */
namespace Fennetia.Container.Core.ContainerVariables
{
    class AggregateVariableExpander : IVariableExpander
    {
        readonly IVariableExpander _expander;
        readonly IVariableExpander _next;

        public AggregateVariableExpander(IVariableExpander expander, IVariableExpander next)
        {
            _expander = expander;
            _next = next;
        }

        public string Expand(string input)
        {
            // Null or empty input returns an empty string without calling either expander.
            // Otherwise _expander runs first, so a value it inserts can still be expanded by
            // _next.
            return string.IsNullOrEmpty(input) ? string.Empty : _next.Expand(_expander.Expand(input));
        }
    }
}
