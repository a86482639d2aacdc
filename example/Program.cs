// The host's part: give the board its comm client, connect, poll, and control to a target.
using LiquidBoardSimulator;
using MPC.BLL.Controller.Board;
using MPC.BLL.Controller.Liquid.Board;
using System;
using System.Threading;
using Xmas12.Core;

ControlBoard.CommClient = new SimulatedLiquidBoard();
var board = LiquidControlBoard.Instance;
board.SetFeature(XVersion.Parse("1.0.0"), XVersion.Parse("1.0.0"));
board.Initialize();
Console.WriteLine($"Connection: {board.ConnectionStatus}, controlling module: {board.ControllingModule}");

board.StartDaemon();
board.ControlCommands!.SetToControl(5000, 0);
Console.WriteLine("Controlling to 5000 kPa");
for (int i = 0; i < 8; ++i)
{
    Thread.Sleep(300);
    Console.WriteLine($"{board.Status,-12} {board.FinalPressure_kPa,10:F1} kPa");
}
board.StopDaemon();
