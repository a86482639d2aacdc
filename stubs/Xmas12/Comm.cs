// Stand-in for the Xmas12 company library (not served by any registry): the comm client, the
// ASCII dispatchers and the CPPI retry helper that MPC.BLL calls, and nothing more.
using System;
using System.Threading;

namespace Xmas12.Comm
{
    /// <summary>
    /// A link to a device: one exchange sends an ASCII request frame and returns the answer frame.
    /// </summary>
    public abstract class CommClient
    {
        public abstract bool IsOpen { get; }

        public abstract bool Connect();

        /// <summary>
        /// Sends one request frame; the answer frame, or null when nothing answers.
        /// </summary>
        public abstract string? Exchange(string request);
    }
}

namespace Xmas12.Comm.Dispatcher
{
    /// <summary>
    /// Frames a request as {address:X2}{funcCode:X2}{args}; the answer starts with the same header.
    /// </summary>
    public class AsciiDispatcher
    {
        public AsciiDispatcher(CommClient client)
        {
            Client = client;
        }

        public CommClient Client { get; }

        /// <summary>
        /// The answer's payload, or null when nothing answers or the header does not match.
        /// </summary>
        public virtual string? Execute(byte address, byte funcCode, string args)
        {
            string header = $"{address:X2}{funcCode:X2}";
            string? answer = Client.Exchange(header + args);
            if (answer == null || !answer.StartsWith(header, StringComparison.Ordinal))
                return null;
            return answer.Substring(header.Length);
        }
    }

    /// <summary>
    /// Reaches a module through its board: {board:X2}{proxy:X2}{module:X2}{func:X2}{args}.
    /// </summary>
    public class AsciiWithCppiProxyDispatcher : AsciiDispatcher
    {
        private readonly byte _BoardAddress;
        private readonly byte _ProxyFuncCode;

        public AsciiWithCppiProxyDispatcher(CommClient client, byte boardAddress, ushort proxyFuncCode) : base(client)
        {
            _BoardAddress = boardAddress;
            _ProxyFuncCode = (byte)proxyFuncCode;
        }

        public override string? Execute(byte address, byte funcCode, string args)
        {
            string moduleHeader = $"{address:X2}{funcCode:X2}";
            string? answer = base.Execute(_BoardAddress, _ProxyFuncCode, moduleHeader + args);
            if (answer == null || !answer.StartsWith(moduleHeader, StringComparison.Ordinal))
                return null;
            return answer.Substring(moduleHeader.Length);
        }
    }
}

namespace Xmas12.Protocols.Ascii
{
    public static class CppiCommands
    {
        /// <summary>
        /// Calls func up to times times, waiting intervalMs after each failure; true on the first success.
        /// </summary>
        public static bool ExecuteFunc(int times, int intervalMs, Func<bool> func)
        {
            for (int i = 0; i < times; ++i)
            {
                if (func())
                    return true;
                Thread.Sleep(intervalMs);
            }
            return false;
        }
    }
}
