// The example host plays AutoCAD's part: it holds a small drawing, loads the plug-in, opens
// Planary behind the licence gate and runs the message loop until Planary closes. Planary is the
// stand-in program; its script is the first argument and its log the second (planary.log).
// Standard input is AutoCAD's command line: it answers the plug-in's prompts, and between them
// takes the commands MOVE handle dx,dy, ERASE handle, PURGE handle (which replaces the object by
// a copy, as commands that rebuild objects do) and CLOSE, which closes the drawing, as does the
// end of the input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PlanaryAutoCAD;
using RenroRix.PlanaryAutoCAD;
using RenroRix.PlanaryAutoCAD.Common.Licensing.Pojo;
using StringDecoding;
using AutoCAD = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Timer = System.Windows.Forms.Timer;

namespace PlanaryHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Environment.SetEnvironmentVariable("PLANARY_SCRIPT", Path.GetFullPath(args[0]));
            Environment.SetEnvironmentVariable("PLANARY_LOG", Path.GetFullPath(args.Length > 1 ? args[1] : "planary.log"));
            var document = AutoCAD.DocumentManager.Add("Site.dwg");
            DrawSite(document.Database);

            new ApplicationMain().Initialize();
            // The licence gate of the PLANARY command can't run here; the session starts behind it.
            new PlanaryMyWorld().StartSession(new EndUserInformation { SubscriptionId = "example", DisplayName = Environment.MachineName });

            var typed = new BlockingCollection<string>();
            var keyboard = Console.In;
            new Thread(() =>
            {
                for (string line; (line = keyboard.ReadLine()) != null;)
                {
                    typed.Add(line);
                }
                typed.Add("CLOSE");
            }) { IsBackground = true }.Start();
            Console.SetIn(new CommandLine(typed));
            var watch = new Timer { Interval = 200 };
            watch.Tick += (o, e) =>
            {
                if (!PlanaryRunning())
                {
                    Application.Exit();
                }
                else if (typed.TryTake(out string command))
                {
                    Run(document, command.Split(' '));
                }
            };
            watch.Start();
            Application.Run();
        }

        /// <summary>
        /// The lines typed at the command line, for the plug-in's prompts.
        /// </summary>
        private sealed class CommandLine : TextReader
        {
            private readonly BlockingCollection<string> typed;

            public CommandLine(BlockingCollection<string> typed)
            {
                this.typed = typed;
            }

            public override string ReadLine() => typed.Take();
        }

        private static void Run(Document document, string[] words)
        {
            var database = document.Database;
            string command = words[0].ToUpperInvariant();
            if (command == "CLOSE")
            {
                document.CloseAndDiscard();
                return;
            }
            if (words.Length < 2 || !database.TryGetObjectId(new Handle(long.Parse(words[1], NumberStyles.HexNumber)), out var id))
            {
                Console.WriteLine("MOVE handle dx,dy | ERASE handle | PURGE handle | CLOSE");
                return;
            }
            string name = command == "ERASE" ? StringTable.CommandERASE() : command == "PURGE" ? StringTable.CommandPURGE() : command;
            document.RunCommand(name, () =>
            {
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    var entity = (Entity)transaction.GetObject(id, OpenMode.ForRead);
                    if (command == "MOVE")
                    {
                        var offset = words[2].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                        entity.UpgradeOpen();
                        entity.TransformBy(Matrix3d.Displacement(new Vector3d(offset[0], offset[1], 0)));
                    }
                    else if (command == "PURGE")
                    {
                        database.DeepCloneObjects(new ObjectIdCollection { id }, database.CurrentSpaceId, new IdMapping(), false);
                        entity.Erase();
                    }
                    else if (command == "ERASE")
                    {
                        entity.Erase();
                    }
                    transaction.Commit();
                }
            });
        }

        private static Polyline Polygon(double bulge, params double[] xy)
        {
            var polyline = new Polyline { Closed = true };
            for (int i = 0; i < xy.Length / 2; i++)
            {
                polyline.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), i == 1 ? bulge : 0, 0, 0);
            }
            return polyline;
        }

        /// <summary>
        /// A closed polyline with an arc segment, a circle, a hatch, a line, and a block reference
        /// around a polyline, in meters.
        /// </summary>
        private static void DrawSite(Database database)
        {
            database.Insunits = UnitsValue.Meters;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var parcel = new BlockTableRecord { Name = "Parcel" };
                parcel.AppendEntity(Polygon(0, 0, 0, 10, 0, 10, 10, 0, 10));
                var parcelId = blockTable.Add(parcel);
                var loop = new BulgeVertexCollection { new BulgeVertex(new Point2d(50, 0), 0), new BulgeVertex(new Point2d(60, 0), 0), new BulgeVertex(new Point2d(60, 10), 0), new BulgeVertex(new Point2d(50, 10), 0) };
                var hatch = new Hatch();
                hatch.AppendLoop(new HatchLoop(loop));
                var reference = new BlockReference(new Point3d(70, 0, 0), parcelId);
                reference.TransformBy(Matrix3d.Rotation(Math.PI / 6, Vector3d.ZAxis, new Point3d(70, 0, 0)));
                var entities = new Entity[] { Polygon(0.5, 0, 0, 20, 0, 20, 10, 0, 10), new Circle(new Point3d(40, 5, 0), Vector3d.ZAxis, 5), hatch, new Line(new Point3d(0, -5, 0), new Point3d(60, -5, 0)), reference };
                foreach (var entity in entities)
                {
                    Console.WriteLine(entity.GetType().Name + " " + modelSpace.AppendEntity(entity).Handle);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Whether a child process of this one, which is Planary, still runs.
        /// </summary>
        private static bool PlanaryRunning()
        {
            string self = Process.GetCurrentProcess().Id.ToString();
            return Directory.GetDirectories("/proc").Where(folder => Path.GetFileName(folder).All(char.IsDigit)).Any(folder =>
            {
                try
                {
                    string stat = File.ReadAllText(folder + "/stat");
                    string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    return fields[1] == self && fields[0] != "Z";
                }
                catch (IOException)
                {
                    return false;
                }
            });
        }
    }
}
