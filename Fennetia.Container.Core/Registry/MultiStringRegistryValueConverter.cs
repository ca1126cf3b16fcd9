namespace Fennetia.Container.Core.Registry
{
    /// <summary>
    /// A multi-string value is written as its strings separated by null characters, the way the
    /// registry stores it; the XML files carry such text encoded.
    /// </summary>
    public class MultiStringRegistryValueConverter
    {
        public string[] ConvertFromString(string value)
        {
            var strings = value.TrimEnd('\0');
            return strings.Length == 0 ? new string[0] : strings.Split('\0');
        }
    }
}
