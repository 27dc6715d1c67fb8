using System;
using System.CodeDom.Compiler;

namespace SMSExpress
{
    static class Constants
    {
        public static String BaseURI = "http://www.mymobileapi.com/api5/http5.aspx?";
        public static String URIGetCredits = "http://www.mymobileapi.com/api5/http5.aspx?Type=credits";
        public static String URILogin = "http://www.mymobileapi.com/api5/http5.aspx?Type=credits";
        public static String URISendSingle = "http://www.mymobileapi.com/api5/http5.aspx?Type=sendparam";
        public static String URISendData = "http://www.mymobileapi.com/api5/http5.aspx?Type=send";
        public static String URIReceiveData = "http://www.mymobileapi.com/api5/http5.aspx?Type=replies";
        public static String URIGetStatus = "http://www.mymobileapi.com/api5/http5.aspx?Type=sent";
    }
}
