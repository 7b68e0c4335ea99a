/*
 * Declares a disposable port contract: sendLine takes a format string with arguments and returns a
 * string, and resend also returns a string.
 */
using Caliburn.Micro;
using DallaNo.Interop;
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Windows;
using System.Runtime.CompilerServices;

namespace DallaNo.Print.Control
{
    interface iBeldelinPort : IDisposable
    {
        string sendLine(string fmt, params object[] args);

        string resend();
    }
}
