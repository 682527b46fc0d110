// Stand-in for the application context library that hands SpringConnector its service proxy,
// which cannot be had here. GetObject finds the object's remoting URL under its name in the
// application's settings (appSettings) and returns the proxy for it.
using System;
using System.Configuration;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace YGApp.Context
{
    public static class YGAppContext
    {
        public static object GetObject(string name)
        {
            string url = ConfigurationManager.AppSettings[name];
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            lock (typeof(YGAppContext))
            {
                if (ChannelServices.GetChannel("tcp") == null)
                {
                    ChannelServices.RegisterChannel(new TcpChannel(), false);
                }
            }
            return Activator.GetObject(typeof(MarshalByRefObject), url);
        }
    }
}
