using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PlanaryAutoCAD;
using RenroRix.PlanaryAutoCAD.Common.Licensing.Pojo;
using RenroRix.PlanaryInterface.Model.Common;
using AutoCAD = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RenroRix.Tests
{
    /// <summary>
    /// Plays AutoCAD and its user for a test: a drawing, a session started behind the licence
    /// gate, the answers typed at the command line and the buttons pressed in dialogs.
    /// </summary>
    public sealed class Host
    {
        public static readonly EndUserInformation User = new EndUserInformation { SubscriptionId = "subscription", DisplayName = "computer" };

        static Host()
        {
            PlanaryStandIn.Pump = () =>
            {
                Application.DoEvents();
                Thread.Sleep(10);
            };
        }

        public Host(UnitsValue units = UnitsValue.Meters)
        {
            Document = AutoCAD.DocumentManager.Add("Test.dwg");
            Document.Database.Insunits = units;
        }

        public Document Document { get; }

        public Database Database => Document.Database;

        public PlanaryStandIn Planary { get; private set; }

        public PlanaryMyWorld World { get; private set; }

        /// <summary>
        /// Starts a session whose Planary sends the script, and waits for the configuration.
        /// </summary>
        public ExternalMessage Start(params ExternalMessage[] script)
        {
            Planary = new PlanaryStandIn(new[] { PlanaryStandIn.Message(ExternalMessageType.PlanaryOnLoad) }.Concat(script).ToArray());
            World = new PlanaryMyWorld();
            World.StartSession(User);
            return Planary.WaitFor(ExternalMessageType.ToPlanarySetExternalAppConfiguration);
        }

        /// <summary>
        /// What the command line printed since the user's last answers were given.
        /// </summary>
        public static StringWriter Printed { get; private set; } = new StringWriter();

        /// <summary>
        /// The user's next answers at the command line.
        /// </summary>
        public static void Type(params string[] lines)
        {
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            Console.SetOut(Printed = new StringWriter());
        }

        /// <summary>
        /// How many presses are still waiting for their dialog.
        /// </summary>
        public static int Unpressed => Presses.Count;

        private static readonly Queue<(string button, string fileName)> Presses = new Queue<(string, string)>();
        private static readonly HashSet<Form> Answered = new HashSet<Form>();

        /// <summary>
        /// Presses the button of the next dialog that shows, after filling its file name.
        /// </summary>
        public static void Press(string button, string fileName = null)
        {
            Presses.Enqueue((button, fileName));
            if (Presses.Count > 1)
            {
                return;
            }
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (o, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && !Answered.Contains(f));
                var (text, name) = Presses.Peek();
                var button = dialog?.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text);
                if (button == null || !button.CanSelect)
                {
                    return;
                }
                Answered.Add(dialog);
                Presses.Dequeue();
                if (name != null)
                {
                    dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = name;
                }
                // Clicked after this tick, so that a dialog it opens is answered by later ticks.
                dialog.BeginInvoke((Action)button.PerformClick);
                if (Presses.Count == 0)
                {
                    timer.Dispose();
                }
            };
            timer.Start();
        }

        public long Add(Entity entity) => Add(Database.CurrentSpaceId, entity);

        public long Add(ObjectId blockId, Entity entity)
        {
            using (var transaction = blockId.Database.TransactionManager.StartTransaction())
            {
                var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForWrite);
                var id = block.AppendEntity(entity);
                transaction.Commit();
                return id.Handle.Value;
            }
        }

        /// <summary>
        /// Defines a block of the entities, placed in model space at the position, turned by the
        /// angle. Returns the block reference's handle.
        /// </summary>
        public long Block(string name, Point3d position, double rotation, params Entity[] entities)
        {
            ObjectId blockId;
            using (var transaction = Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(Database.BlockTableId, OpenMode.ForWrite);
                var block = new BlockTableRecord { Name = name };
                foreach (var entity in entities)
                {
                    block.AppendEntity(entity);
                }
                blockId = blockTable.Add(block);
                transaction.Commit();
            }
            var reference = new BlockReference(position, blockId);
            reference.TransformBy(Matrix3d.Rotation(rotation, Vector3d.ZAxis, position));
            return Add(reference);
        }

        public T Get<T>(long handle) where T : DBObject
        {
            Database.TryGetObjectId(new Handle(handle), out var id);
            using (var transaction = Database.TransactionManager.StartTransaction())
            {
                return (T)transaction.GetObject(id, OpenMode.ForRead);
            }
        }

        /// <summary>
        /// Changes the object in a transaction, as a command edits it.
        /// </summary>
        public void Edit<T>(long handle, Action<T> change) where T : DBObject
        {
            Database.TryGetObjectId(new Handle(handle), out var id);
            using (var transaction = Database.TransactionManager.StartTransaction())
            {
                change((T)transaction.GetObject(id, OpenMode.ForWrite));
                transaction.Commit();
            }
        }

        /// <summary>
        /// A closed polyline through the points; a bulge goes with the segment after its point.
        /// </summary>
        public static Polyline Polygon(params (double x, double y, double bulge)[] vertices)
        {
            var polyline = new Polyline { Closed = true };
            for (int i = 0; i < vertices.Length; i++)
            {
                polyline.AddVertexAt(i, new Point2d(vertices[i].x, vertices[i].y), vertices[i].bulge, 0, 0);
            }
            return polyline;
        }
    }
}
