namespace Fennetia.Container.Core.Com.SerializationObjects
{
    /// <summary>
    /// How a COM+ property's text is read: as a boolean, an integer or a string.
    /// </summary>
    public enum PropertyValueType
    {
        Boolean,
        Integer,
        String
    }
}
