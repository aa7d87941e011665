/*
 * Normalizes phone numbers to a 91 prefix followed by ten digits, and builds public links from a
 * configured HTTPS origin.
 */
namespace POS.Infrastructure.Messaging;
public static class SmsValues
{
 /// <summary>
 /// Example: "+91 98765-43210" becomes "919876543210" and then "9876543210", which starts with 9,
 /// giving "919876543210". Numbers that do not start with 6 to 9 return "".
 /// </summary>
 public static string Phone(string value)
 {
  var digits=new string((value??"").Where(char.IsAsciiDigit).ToArray());
  if(digits.StartsWith("91")&&digits.Length==12)digits=digits[2..];
  return digits.Length==10 && digits[0]is >='6' and <='9' ? "91"+digits : "";
 }
 public static string PublicUrl(string origin,string path)
 {
  // The origin must be an absolute https URI with no credentials, no path beyond "/", no query or
  // fragment, and must not be loopback.
  if(!Uri.TryCreate(origin,UriKind.Absolute,out var uri) || uri.Scheme!="https" || !string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath!="/" || !string.IsNullOrEmpty(uri.Query)||!string.IsNullOrEmpty(uri.Fragment)||uri.IsLoopback)
   throw new InvalidOperationException("Configure Sms:PublicBaseUrl with the public HTTPS website origin, without a path, query or fragment.");
  // Leading slashes on path are trimmed, so "/r/x" and "r/x" give the same link.
  return uri.GetLeftPart(UriPartial.Authority)+"/"+path.TrimStart('/');
 }
}
