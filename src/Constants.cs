/*
 * Builds every API endpoint by appending a Type value to BaseURI; static fields initialize in
 * textual order, so BaseURI is set first.
 */
using System;
using System.Configuration;

namespace SMSExpress
{
    static class Constants
    {
        /// <summary>
        /// Used when the config key is absent; the trailing '?' lets callers append
        /// "&amp;name=value" pairs.
        /// </summary>
        public static String BaseURI = ConfigurationManager.AppSettings["BaseURI"] ?? "http://www.mymobileapi.com/api5/http5.aspx?";
        public static String URIGetCredits = BaseURI + "Type=credits";
        public static String URILogin = BaseURI + "Type=credits";
        public static String URISendSingle = BaseURI + "Type=sendparam";
        public static String URISendData = BaseURI + "Type=send";
        public static String URIReceiveData = BaseURI + "Type=replies";
        public static String URIGetStatus = BaseURI + "Type=sent";
    }
}
