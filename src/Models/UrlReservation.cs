/*
 * Holds a URL and the user it is reserved for, both settable after construction.
 */
namespace Sytaro.ConfigurationManager.Models
{
    public class UrlReservation
    {
        public UrlReservation(string url, string user)
        {
            Url = url;
            User = user;
        }

        public string Url { get; set; }
        public string User { get; set; }
    }
}
