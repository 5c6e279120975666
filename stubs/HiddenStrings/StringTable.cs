// Stand-in for the plug-in's hidden strings (StringDecoding.StringTable). No hidden text is
// decoded or written here: each method returns its own name as a placeholder. Where a caller
// needs a set form, the method returns the plainest value of that form instead.
namespace StringDecoding
{
    public static class StringTable
    {
        public static string AreaUnitCentimeter() => nameof(AreaUnitCentimeter);

        /// <summary>The pipe protocol's own unit value.</summary>
        public static string AreaUnitFeet() => "ft2";

        public static string AreaUnitInch() => nameof(AreaUnitInch);

        public static string AreaUnitKilometer() => nameof(AreaUnitKilometer);

        /// <summary>The pipe protocol's own unit value.</summary>
        public static string AreaUnitMeter() => "m2";

        public static string AreaUnitMile() => nameof(AreaUnitMile);

        public static string AreaUnitMillimeter() => nameof(AreaUnitMillimeter);

        public static string Bug001() => nameof(Bug001);

        public static string Bug002() => nameof(Bug002);

        /// <summary>The AES key: 32 characters.</summary>
        public static string CipherKey() => "0123456789ABCDEF0123456789ABCDEF";

        public static string CommandAE() => nameof(CommandAE);

        public static string CommandDBCONNECTMANAGER() => nameof(CommandDBCONNECTMANAGER);

        public static string CommandERASE() => nameof(CommandERASE);

        public static string CommandPURGE() => nameof(CommandPURGE);

        public static string EntityPickLinePoint() => nameof(EntityPickLinePoint);

        public static string EntityPickLinePointWrongAgain() => nameof(EntityPickLinePointWrongAgain);

        public static string EntityPickLinePointWrongAnother() => nameof(EntityPickLinePointWrongAnother);

        public static string EntityPickReplaceFilledRegionPoint() => nameof(EntityPickReplaceFilledRegionPoint);

        public static string EntityPickReplaceFilledRegionPointWrongAgain() => nameof(EntityPickReplaceFilledRegionPointWrongAgain);

        public static string EntityPickReplaceFilledRegionPointWrongAnother() => nameof(EntityPickReplaceFilledRegionPointWrongAnother);

        public static string Error007() => nameof(Error007);

        public static string ExcelDefaultExtension() => nameof(ExcelDefaultExtension);

        /// <summary>A dialog filter.</summary>
        public static string ExcelFileFilter() => nameof(ExcelFileFilter) + "|*.*";

        /// <summary>A format of one value.</summary>
        public static string FileExplorerArgument() => nameof(FileExplorerArgument) + "{0}";

        public static string FileExplorerExecutionCommand() => nameof(FileExplorerExecutionCommand);

        public static string FileInUse() => nameof(FileInUse);

        public static string GenericQustion() => nameof(GenericQustion);

        public static string GetString() => nameof(GetString);

        public static string ImportMapError() => nameof(ImportMapError);

        public static string ImportMapErrorStackTrace() => nameof(ImportMapErrorStackTrace);

        public static string LengthUnitCentimeter() => nameof(LengthUnitCentimeter);

        /// <summary>The pipe protocol's own unit value.</summary>
        public static string LengthUnitFeet() => "ft";

        public static string LengthUnitInch() => nameof(LengthUnitInch);

        public static string LengthUnitKilometer() => nameof(LengthUnitKilometer);

        /// <summary>The pipe protocol's own unit value.</summary>
        public static string LengthUnitMeter() => "m";

        public static string LengthUnitMile() => nameof(LengthUnitMile);

        public static string LengthUnitMillimeter() => nameof(LengthUnitMillimeter);

        /// <summary>A dialog filter.</summary>
        public static string MapImageFileFilter() => nameof(MapImageFileFilter) + "|*.*";

        public static string MapImageFileName() => nameof(MapImageFileName);

        public static string MarkerCaption() => nameof(MarkerCaption);

        public static string MarkerKnownErrorExplanation() => nameof(MarkerKnownErrorExplanation);

        public static string MarkerKnownErrorMessage() => nameof(MarkerKnownErrorMessage);

        public static string MarkerNotFound() => nameof(MarkerNotFound);

        public static string MarkerPickPoint() => nameof(MarkerPickPoint);

        /// <summary>A version format.</summary>
        public static string PlanaryVersionFormat() => nameof(PlanaryVersionFormat) + "{0}.{1}.{2}";

        public static string PolylinWithSoManyVertices() => nameof(PolylinWithSoManyVertices);

        public static string PolylinWithSoManyVertices2() => nameof(PolylinWithSoManyVertices2);

        public static string PolylinWithSoManyVertices3() => nameof(PolylinWithSoManyVertices3);

        public static string StackTraceSeparator() => nameof(StackTraceSeparator);

        public static string UcsNotWorld() => nameof(UcsNotWorld);

        public static string UcsNotWorld2() => nameof(UcsNotWorld2);

        public static string UcsNotWorld3() => nameof(UcsNotWorld3);

        public static string UnknownAssemblyPrefix() => nameof(UnknownAssemblyPrefix);

        public static string UnknownAssemblySuffix() => nameof(UnknownAssemblySuffix);

        /// <summary>A version format.</summary>
        public static string VersionFormat() => nameof(VersionFormat) + "{0}.{1}.{2}";

        public static string WarningUnit() => nameof(WarningUnit);

        public static string 껵() => nameof(껵);

        /// <summary>AssemblyResolver's search pattern.</summary>
        public static string 껺() => "*.dll";

        public static string 꼁() => nameof(꼁);

        /// <summary>An http URL on this machine.</summary>
        public static string 꼄() => "http://localhost/" + nameof(꼄);

        public static string 꼑() => nameof(꼑);

        /// <summary>Empty: its callers test IsNullOrEmpty.</summary>
        public static string 꼔() => string.Empty;

        /// <summary>The media type of the JSON request body.</summary>
        public static string 꼗() => "application/json";

        public static string 꼦() => nameof(꼦);

        public static string 꼰() => nameof(꼰);

        public static string 꼵() => nameof(꼵);

        public static string 꼹() => nameof(꼹);

        public static string 꼼() => nameof(꼼);

        public static string 꼽() => nameof(꼽);

        public static string 꼾() => nameof(꼾);

        public static string 꽑() => nameof(꽑);

        /// <summary>A registry path under HKEY_CURRENT_USER, ending in a separator.</summary>
        public static string 꽖() => @"HKEY_CURRENT_USER\" + nameof(꽖) + @"\";

        public static string 꽘() => nameof(꽘);

        public static string 꽨() => nameof(꽨);

        public static string 꽩() => nameof(꽩);

        public static string 꽰() => nameof(꽰);
    }
}
