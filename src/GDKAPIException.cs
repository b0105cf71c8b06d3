/*
 * An exception for failed platform calls that keeps the failing HRESULT beside its message.
 */
using System;

namespace Shipmate.Porting.GameCore
{
    public class GDKAPIException : Exception
    {
        public int HRCode {get; private set;}

        public GDKAPIException(string message, int hrCode) : base(message)
        {
            HRCode = hrCode;
        }
    }
}
