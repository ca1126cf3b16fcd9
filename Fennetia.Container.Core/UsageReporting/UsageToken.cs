/*
 * A plain token record that Newtonsoft serializes and deserializes. IsValid is true only when all
 * four strings are non-null and non-empty.
 */
namespace Fennetia.Container.Core.UsageReporting
{
  public class UsageToken
  {
    public string Token { get; set; }
    public string DeviceId { get; set; }
    public string ClientId { get; set; }
    public string Description { get; set; }

    public bool IsValid => !(string.IsNullOrEmpty(Token) || string.IsNullOrEmpty(ClientId) || string.IsNullOrEmpty(DeviceId) || string.IsNullOrEmpty(Description));
  }
}
