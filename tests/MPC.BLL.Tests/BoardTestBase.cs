using LiquidBoardSimulator;
using MPC.BLL.Controller.Board;
using MPC.BLL.Controller.Liquid.Board;
using MPC.DataCenter;
using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MPC.BLL.Tests
{
    /// <summary>
    /// Every test runs against the one board instance, joined to the one simulated board as a host does.
    /// </summary>
    public abstract class BoardTestBase : IDisposable
    {
        protected static readonly SimulatedLiquidBoard Sim = CreateSimulatedBoard();
        protected readonly LiquidControlBoard Board;

        protected BoardTestBase()
        {
            Sim.Reset();
            DataManager.DataFolder = Path.Combine(Path.GetTempPath(), "mpc-bll-tests");
            Board = LiquidControlBoard.Instance;
            Board.LiveDataRunningMode = 0;
        }

        private static SimulatedLiquidBoard CreateSimulatedBoard()
        {
            var sim = new SimulatedLiquidBoard();
            ControlBoard.CommClient = sim;
            return sim;
        }

        protected void Start()
        {
            Assert.True(Board.Initialize());
            Assert.True(Board.StartDaemon());
        }

        protected static void WaitFor(Func<bool> condition, int timeoutMilliseconds = 5000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition(), "timed out waiting");
        }

        public void Dispose()
        {
            Board.OnLivedataUpdating = null;
            Board.StopDaemon();
            // Leaves the control-task daemon and the pressure timer time to see that they stopped.
            Thread.Sleep(300);
        }
    }
}
