/*
 * Hosts one shared MyRemotableObject over TCP and prints texts passed to Notify until Enter is
 * pressed.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace RemotableObjects
{
    /// <summary>
    /// 服务器端:注册TCP通道,发布MyRemotableObject,显示客户端发来的消息
    /// </summary>
    public class Program : IObserver
    {
        static void Main(string[] args)
        {
            // A non-numeric first argument makes int.Parse throw; with no argument the port is
            // 8085.
            int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            ChannelServices.RegisterChannel(new TcpChannel(port), false);
            // Singleton mode means all clients reach one server-side instance.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(MyRemotableObject), "RemotableObject", WellKnownObjectMode.Singleton);
            Cache.Attach(new Program());
            // The test fixture waits for this exact line before connecting.
            Console.WriteLine("Listening on port " + port);
            //按回车键停止服务器
            Console.ReadLine();
        }

        //显示客户端发来的消息
        public void Notify(string text)
        {
            Console.WriteLine(text);
        }
    }
}
