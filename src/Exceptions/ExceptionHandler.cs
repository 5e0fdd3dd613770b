/*
 * Logs an exception and, unless its message contains "Eating", shows an error message to the user,
 * taking the text from the exception type: a UserException's own message, a field pulled from a
 * WebException, or generic text.
 */
using Resto.Front.Api;
using System;
using System.Net;

namespace LormeDor.Front.SevenRooms.Exceptions
{
    public static class ExceptionHandler
    {
        public static void Handle(Exception ex)
        {
            if (ex.Message.Contains("Eating"))
            {
                PluginLogger.LogError(ex.ToString());
                return;
            }

            var userMessage = "Something went wrong";

            if (ex is UserException)
            {
                userMessage = ex.Message;
            }

            if (ex is WebException)
            {
                // Pulls the text between this marker and the next "} in the web error message: a
                // message ending in {"msg": "Table busy"} yields Table busy. With no closing mark,
                // the generic text stays.
                const string msgMarker = "\"msg\": \"";
                var pos = ex.Message.IndexOf(msgMarker);
                
                if (pos != -1)
                {
                    pos += msgMarker.Length;
                    var msgEnd = ex.Message.IndexOf("\"}", pos);
                    userMessage = msgEnd != -1 ?  ex.Message.Substring(pos, msgEnd - pos) : userMessage;
                }
            }

            PluginLogger.LogError(ex.ToString());
            PluginContext.Operations.AddErrorMessage(userMessage, "SevenRooms plugin");
        }
    }
}
