using System;
using System.Net;
using System.Net.Sockets;

namespace zaldarel
{
    public class UDP : UdpClient
    {
        public UDP(int port, Action<IPAddress, byte[]> action) : base(new IPEndPoint(IPAddress.Any, port))
        {
            if (action == null) return;

            AsyncCallback callBack = null;
            callBack = ar =>
            {
                IPEndPoint ipEndPoint = null;
                var result = EndReceive(ar, ref ipEndPoint);
                action(ipEndPoint.Address, result);
                BeginReceive(callBack, null);
            };
            BeginReceive(callBack, null);
        }
    }
}
