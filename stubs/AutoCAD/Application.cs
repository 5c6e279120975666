// Stand-in for the AutoCAD .NET API (see Geometry.cs). This file: the application, its
// documents and the editor. The editor is AutoCAD's command line: it prints each prompt and reads
// the user's answer from standard input.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName)
        {
            GlobalCommandName = globalCommandName;
        }

        public string GlobalCommandName { get; }
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class Document
    {
        internal Document(string name)
        {
            Name = name;
            Database = new Database();
            Editor = new Editor();
        }

        public string Name { get; }

        public Database Database { get; }

        public Editor Editor { get; }

        public event EventHandler<CommandEventArgs> CommandWillStart;

        public event EventHandler<CommandEventArgs> CommandEnded;

        public event EventHandler BeginDocumentClose;

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>
        /// Runs a command as AutoCAD does: CommandWillStart, the command's work, CommandEnded.
        /// </summary>
        public void RunCommand(string globalCommandName, Action work)
        {
            CommandWillStart?.Invoke(this, new CommandEventArgs(globalCommandName));
            work();
            CommandEnded?.Invoke(this, new CommandEventArgs(globalCommandName));
        }

        public void CloseAndDiscard()
        {
            BeginDocumentClose?.Invoke(this, EventArgs.Empty);
        }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; private set; }

        /// <summary>
        /// Opens a new, empty drawing under that name and makes it the active document.
        /// </summary>
        public Document Add(string name)
        {
            return MdiActiveDocument = new Document(name);
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static void UpdateScreen()
        {
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        Error = -5001,
        Cancel = -5002,
        OK = 5100,
    }

    public class PromptNestedEntityOptions
    {
        public PromptNestedEntityOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class PromptNestedEntityResult
    {
        private readonly ObjectId[] containers;

        internal PromptNestedEntityResult(PromptStatus status, ObjectId objectId, ObjectId[] containers, Matrix3d transform)
        {
            Status = status;
            ObjectId = objectId;
            this.containers = containers;
            Transform = transform;
        }

        public PromptStatus Status { get; }

        public ObjectId ObjectId { get; }

        public Matrix3d Transform { get; }

        /// <summary>
        /// The block references that hold the entity, the innermost first.
        /// </summary>
        public ObjectId[] GetContainers() => containers;
    }

    public class PromptPointOptions
    {
        public PromptPointOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class PromptPointResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }

        public Point3d Value { get; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;

        private SelectionSet(ObjectId[] ids)
        {
            this.ids = ids;
        }

        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);

        public ObjectId[] GetObjectIds() => ids;
    }

    public class Editor
    {
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        /// <summary>
        /// What SetImpliedSelection selected last.
        /// </summary>
        public ObjectId[] ImpliedSelection { get; private set; } = new ObjectId[0];

        public void WriteMessage(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// The answer is the entity's handle in hexadecimal, followed by the handles of the block
        /// references that hold it, the innermost first. Each handle is looked up in the drawing
        /// of the block that holds it, so an entity of an external reference is found in that
        /// drawing. An empty answer cancels, and an unknown handle is an error.
        /// </summary>
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options)
        {
            Console.WriteLine(options.Message);
            string answer = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(answer))
            {
                return new PromptNestedEntityResult(PromptStatus.Cancel, ObjectId.Null, new ObjectId[0], Matrix3d.Identity);
            }
            var handles = answer.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(h => new Handle(long.Parse(h, NumberStyles.HexNumber))).Reverse().ToList();
            var database = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            var containers = new ObjectId[handles.Count - 1];
            var transform = Matrix3d.Identity;
            for (int i = 0; i < handles.Count; i++)
            {
                if (!database.TryGetObjectId(handles[i], out var id))
                {
                    return new PromptNestedEntityResult(PromptStatus.Error, ObjectId.Null, new ObjectId[0], Matrix3d.Identity);
                }
                if (i == handles.Count - 1)
                {
                    return new PromptNestedEntityResult(PromptStatus.OK, id, containers, transform);
                }
                containers[containers.Length - 1 - i] = id;
                var reference = (BlockReference)database.Find(id.Handle.Value);
                transform = transform * reference.BlockTransform;
                database = ((BlockTableRecord)database.Find(reference.BlockTableRecord.Handle.Value)).XrefDatabase ?? database;
            }
            return null;
        }

        /// <summary>
        /// The answer is "x,y" or "x,y,z"; an empty answer cancels.
        /// </summary>
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            Console.WriteLine(options.Message);
            string answer = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(answer))
            {
                return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
            }
            var values = answer.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new PromptPointResult(PromptStatus.OK, new Point3d(values[0], values[1], values.Length > 2 ? values[2] : 0));
        }

        public void SetImpliedSelection(SelectionSet selectionSet)
        {
            ImpliedSelection = selectionSet.GetObjectIds();
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            ImpliedSelection = selectedObjects;
        }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class AcAeUtilities
    {
        /// <summary>
        /// Set while the block editor is open.
        /// </summary>
        public static bool BlockEditorOpen { get; set; }

        public static bool IsInBlockEditor() => BlockEditorOpen;
    }
}

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// The plug-in names this namespace and uses nothing of it.
    /// </summary>
    public sealed class Color
    {
        private Color()
        {
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>
    /// The plug-in names this type and uses nothing of it.
    /// </summary>
    public class Window
    {
        private Window()
        {
        }
    }
}
