/*
 * An exception holding only a message, thrown by SyncFiles for a forbidden file name.
 */
using System;

namespace SP.Fenvevan.Core
{
    public class SPFenvevanException : Exception
    {
        public SPFenvevanException(string message) : base(message) { }
    }
}
