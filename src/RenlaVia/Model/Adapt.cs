/*
 * Pairs a target platform from AdaptOS with a width and height, and turns that platform into a
 * display name.
 */
using System;
using System.Windows;
using System.Windows.Ink;

namespace RenlaVia.Model
{
    class Adapt
    {
        public AdaptOS OS;
        /// <summary>
        /// Width and Height are UInt16, so each ranges from 0 to 65535.
        /// </summary>
        public UInt16 Width;
        public UInt16 Height;

        internal Adapt(AdaptOS os, UInt16 width, UInt16 height)
        {
            this.OS = os;
            this.Width = width;
            this.Height = height;
        }

        /// <summary>
        /// Each listed AdaptOS value maps to its own name; any other value, such as an integer cast
        /// into the enum, falls through to the fallback string.
        /// </summary>
        internal string OsName()
        {
            switch (this.OS)
            {
                case AdaptOS.Windows:
                    return "Windows";
                case AdaptOS.MacOS:
                    return "MacOS";
                case AdaptOS.Linux:
                    return "Linux";
                case AdaptOS.Android:
                    return "Android";
                case AdaptOS.IOS:
                    return "IOS";
                case AdaptOS.Harmony:
                    return "Harmony";
                case AdaptOS.None:
                    return "None";
            }
            return "Unknow";
        }




    }
}
