// カメラの代役（スタブ）の起動: CameraStub.exe [ポート]（既定 80）。カメラではない。
using System;
using System.Threading;

namespace CameraStub
{
    class Program
    {
        static void Main(string[] args)
        {
            int nPort = args.Length > 0 ? int.Parse(args[0]) : 80;
            StubCamera camera = new StubCamera(nPort);
            camera.Start();
            Console.WriteLine("camera stand-in listening on 127.0.0.1:" + camera.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
