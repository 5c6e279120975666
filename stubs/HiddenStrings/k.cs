// Stand-in for the interface library's hidden strings (a.k). No hidden text is decoded or written
// here: each method returns its own name as a placeholder, and a format string its name followed
// by the item that its caller fills.
namespace a
{
    internal static class k
    {
        /// <summary>The Planary program's file name.</summary>
        internal static string 쉥() => nameof(쉥);

        internal static string 숹() => nameof(숹);

        internal static string 쉳() => nameof(쉳);

        /// <summary>Format of the pipe name, filled with a fresh GUID.</summary>
        internal static string 쉌() => nameof(쉌) + "{0}";

        /// <summary>Goes before the pipe name in Planary's argument.</summary>
        internal static string 숸() => nameof(숸);

        /// <summary>Goes after the pipe name in Planary's argument.</summary>
        internal static string 슫() => nameof(슫);

        internal static string 슴() => nameof(슴);

        /// <summary>Goes before the pipe name in the served pipe's path.</summary>
        internal static string 쉦() => nameof(쉦);
    }
}
