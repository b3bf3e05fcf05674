using System;
using System.Net.NetworkInformation;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters.Binary;
using System.Net;

namespace PSVCore.Remoting
{
    /// <summary>
    /// Provides functions to send messages to a specified server using .NET Remoting.
    /// </summary>
    public static class HttpSender
    {
        private static HttpMessage OpenPort(string serverUrl, ICredentials credentials)
        {
            ClosePort();

            IDictionary properties = new Hashtable();
            if (credentials != null)
            {
                properties["credentials"] = credentials;    
            }
            else
            {
                properties["useDefaultCredentials"] = "true";    
            }

            HttpClientChannel l_oHttpClient = new HttpClientChannel(properties, new BinaryClientFormatterSinkProvider());
            ChannelServices.RegisterChannel(l_oHttpClient, false);

            return (HttpMessage)Activator.GetObject(typeof(HttpMessage), serverUrl.RemoveTrailing('/') + "/HttpMessage.rem");

        }


        //Close port connection and unregister http client channel
        private static void ClosePort()
        {
            HttpClientChannel httpClient = (HttpClientChannel)ChannelServices.GetChannel("http client");
            if (httpClient != null)
            {
                foreach (IChannel channel in ChannelServices.RegisteredChannels)
                {
                    if (channel.ChannelName == httpClient.ChannelName)
                    {
                        ChannelServices.UnregisterChannel(httpClient);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the specified action to a specified server.
        /// </summary>
        /// <param name="serverUrl">Url of the server to send the message to.</param>
        /// <param name="credentials">Credentials to authenticate with, or null to use the default credentials.</param>
        /// <param name="action">Name of the action to be performed by the recipient.</param>
        /// <returns>HttpMessageResponse object received as response from the recipient.</returns>
        public static HttpMessageResponse SendMessage(string serverUrl, ICredentials credentials, string action)
        {
            return SendMessage(serverUrl, credentials, action, null, null, null);
        }

        /// <summary>
        /// Sends custom message to a specified server.
        /// </summary>
        /// <param name="serverUrl">Url of the server to send the message to.</param>
        /// <param name="credentials">Credentials to authenticate with, or null to use the default credentials.</param>
        /// <param name="message">message to send in an array of strings.</param>
        /// <returns>HttpMessageResponse object received as response from the recipient.</returns>
        public static HttpMessageResponse SendMessage(string serverUrl, ICredentials credentials, string[] message)
        {
            return SendMessage(serverUrl, credentials, null, message, null, null);
        }

        /// <summary>
        /// Sends specified message to a specified server.
        /// </summary>
        /// <param name="serverUrl">Url of the server to send the message to.</param>
        /// <param name="credentials">Credentials to authenticate with, or null to use the default credentials.</param>
        /// <param name="action">Name of the action to be performed by the recipient.</param>
        /// <param name="message">Message to send in an array of strings.</param>
        /// <param name="senderListeningPort">The port the message is being sent from.</param>
        public static HttpMessageResponse SendMessage(string serverUrl, ICredentials credentials, string action, string[] message, string senderAddress, string senderListeningPort)
        {
            HttpMessage httpMessage = OpenPort(serverUrl, credentials);
            string senderUrl = string.IsNullOrEmpty(senderAddress) ? senderListeningPort : senderAddress.RemoveTrailing('/') + (string.IsNullOrEmpty(senderListeningPort) ? "" : ":" + senderListeningPort);
            HttpMessageResponse response = httpMessage.Send(action, message, senderUrl);
            ClosePort();
            return response;
        }
    }
}
