/*
 * Exposes two fixed string names as static read-only properties, each returning text equal to its
 * own property name.
 */
using System;

namespace AlveTro.Common.Enums
{
    public class HttpClientType
    {
        public static String LorraBexApi
        {
            get
            {
                return "LorraBexApi";
            }
        }

        public static String LorraBexApi_3s
        {
            get
            {
                return "LorraBexApi_3s";
            }
        }
    }
}
