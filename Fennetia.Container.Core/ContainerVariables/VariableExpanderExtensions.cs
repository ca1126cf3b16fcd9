/*
 * Lets expanders chain fluently: a.Merge(b) expands text with a first, then passes the result to
 * b.
 */
namespace Fennetia.Container.Core.ContainerVariables
{
    public static class VariableExpanderExtensions
    {
        public static IVariableExpander Merge(this IVariableExpander expander, IVariableExpander other)
        {
            return new AggregateVariableExpander(expander, other);
        }
    }
}
