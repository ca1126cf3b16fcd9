namespace Fennetia.Container.Core.ContainerVariables
{
    /// <summary>
    /// Replaces the variables it knows, such as %DefaultDir%, in a text.
    /// </summary>
    public interface IVariableExpander
    {
        string Expand(string input);
    }
}
