/*
 * Binds a UDP client to the given port on every local address and passes each datagram, with its
 * sender's address, to a callback, starting the next receive after each one.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace zaldarel
{
    public class UDP : UdpClient
    {
        public UDP(int port, Action<IPAddress, byte[]> action) : base(new IPEndPoint(IPAddress.Any, port))
        {
            // A null action leaves the client bound but not receiving.
            if (action == null) return;

            // Declared before assignment so the lambda can reference itself when it starts the
            // next receive.
            AsyncCallback callBack = null;
            // Once the client is disposed the callback stops quietly; an exception from action
            // is logged and receiving goes on.
            callBack = ar =>
            {
                IPEndPoint ipEndPoint = null;
                try
                {
                    var result = EndReceive(ar, ref ipEndPoint);
                    action(ipEndPoint.Address, result);
                }
                catch (ObjectDisposedException) { return; }
                catch (Exception e) { Debug.WriteLine(e); }
                try { BeginReceive(callBack, null); }
                catch (ObjectDisposedException) { }
            };
            BeginReceive(callBack, null);
        }
    }
}
