using System.Net.NetworkInformation;

namespace WeldeVex
{
    public class Rede
    {
        /// <summary>
        /// True when the host answers a ping. No answer, or an address that can't be used (an
        /// empty IP, for example), gives false.
        /// </summary>
        public static bool PingHost(string ip)
        {
            // Mono's Ping would take an empty address for the local host.
            if (string.IsNullOrWhiteSpace(ip))
            {
                return false;
            }

            try
            {
                using (Ping ping = new Ping())
                {
                    return ping.Send(ip).Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
