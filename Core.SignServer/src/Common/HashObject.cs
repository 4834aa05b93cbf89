/*
 * Carries string values for one item through the signing code as a plain serializable record with
 * no logic of its own; every property is an auto-property that starts null, and the two-argument
 * constructor fills only HashValue and FilePath.
 */
using System;
using System.Runtime.CompilerServices;

namespace Core.SignServer.Common
{
    [Serializable]
    public class HashObject
    {
        public String HashValue { [MethodImplAttribute(MethodImplOptions.NoInlining)] get; [MethodImplAttribute(MethodImplOptions.NoInlining)] set; }
        public String FilePath { [MethodImplAttribute(MethodImplOptions.NoInlining)] get; [MethodImplAttribute(MethodImplOptions.NoInlining)] set; }
        public String Message { [MethodImplAttribute(MethodImplOptions.NoInlining)] get; [MethodImplAttribute(MethodImplOptions.NoInlining)] set; }
        public String RandomID { [MethodImplAttribute(MethodImplOptions.NoInlining)] get; [MethodImplAttribute(MethodImplOptions.NoInlining)] set; }
        public String XmlSigned { [MethodImplAttribute(MethodImplOptions.NoInlining)] get; [MethodImplAttribute(MethodImplOptions.NoInlining)] set; }
        public String HashAlgorithm { [MethodImplAttribute(MethodImplOptions.NoInlining)] get; [MethodImplAttribute(MethodImplOptions.NoInlining)] set; }
        public String HashSignValue { [MethodImplAttribute(MethodImplOptions.NoInlining)] get; [MethodImplAttribute(MethodImplOptions.NoInlining)] set; }

        public String FileSignPath { [MethodImplAttribute(MethodImplOptions.NoInlining)] get; [MethodImplAttribute(MethodImplOptions.NoInlining)] set; }
        /// <summary>
        /// Sets just the two given values; Message, RandomID, XmlSigned and the other properties
        /// stay null until assigned.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public HashObject(String HashValue, String FilePath)
        {
            this.HashValue = HashValue;
            this.FilePath = FilePath;
        }

        /// <summary>
        /// Leaves every property null, so callers can fill the object one property at a time.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public HashObject()
        {
        }

    }
}
