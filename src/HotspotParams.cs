/*
 * Carries two public strings, ssid and password, which stay null until assigned.
 */
namespace VideoCapture
{
    public class HotspotParams
    {
        public string ssid;
        public string password;

        public HotspotParams()
        {

        }
    }
}
