/*
 * Writes plugin messages to the front API log, each prefixed with a bracketed source tag. Some
 * methods write only when VerboseLogging is on in PluginSettings.Current, so those need
 * PluginSettings.Initialize to have run first; LogError and LogRequestInfo never read the
 * settings.
 */
using Resto.Front.Api;
using System.Net.Http;
using System.Text;

namespace LormeDor.Front.SevenRooms
{
    public static class PluginLogger
    {
        #region Info

        public static void VerboseLogInfo(string source, string message)
        {
            if (PluginSettings.Current.VerboseLogging)
            {
                LogInfo(source, message);
            }
        }

        public static void LogInfo(string source, string message)
        {
            PluginContext.Log.Info(GetCombinedMessage(message, source));
        }

        #endregion

        #region Error

        public static void LogError(string message)
        {
            PluginContext.Log.Error(GetCombinedMessage(message));
        }

        #endregion

        /// <summary>
        /// Writes an entry marker such as "=== Get in Execute method ==="; OutFromMethod writes the
        /// matching exit marker.
        /// </summary>
        public static void GetInMethod(string source, string methodName)
        {
            if (PluginSettings.Current.VerboseLogging)
            {
                LogInfo(source, $"=== Get in {methodName} method ===");
            }
        }

        public static void OutFromMethod(string source, string methodName)
        {
            if (PluginSettings.Current.VerboseLogging)
            {
                LogInfo(source, $"=== Out from {methodName} method ===");
            }
        }

        /// <summary>
        /// With both contents given, the text reads "Requested url: '…' RequestContent: '…'
        /// ResponseContent: '…'", and a null content is left out. The URL is read from
        /// responseMessage.RequestMessage, so the response must carry its request.
        /// </summary>
        public static void LogRequestInfo(string source, HttpResponseMessage responseMessage, string requestContent = null, string responseContent = null)
        {
            StringBuilder message = new StringBuilder();
            message.Append($"Requested url: '{responseMessage.RequestMessage.RequestUri}'");
            if (requestContent != null)
                message.Append(' ').Append("RequestContent: '" + requestContent + "'");
            if (responseContent != null)
                message.Append(' ').Append("ResponseContent: '" + responseContent + "'");
            PluginContext.Log.Info(GetCombinedMessage(message.ToString(), source));
        }

        /// <summary>
        /// With no source, as from LogError, the prefix is "[] "; source "SendOrderInfo" and
        /// message "x" give "[SendOrderInfo] x".
        /// </summary>
        private static string GetCombinedMessage(string message, string source = "")
        {
            return $"[{source}] {message}";
        }
    }
}
