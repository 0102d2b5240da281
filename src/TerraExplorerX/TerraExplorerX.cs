namespace TerraExplorerX
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Local COM interface declaration matched to the type library by its GUID, so member order and
    /// marshaling must stay as declared.
    /// </summary>
    [ComImport]
    [Guid("7E0E7DAF-484B-4233-B9E7-AEEA3D28D220")]
    [TypeIdentifier()]
    public interface ICoordinateSystem70
    {
        string WellKnownText
        {
            [return: MarshalAs(UnmanagedType.BStr)] get;
            [param: In, MarshalAs(UnmanagedType.BStr)] set;
        }

        void InitFromEPSG([In] int EPSG);
    }

    /// <summary>
    /// Derives from ITerraExplorerObject70, whose members precede these in the type library's vtable.
    /// A declared interface's vtable holds no inherited members, so these are called through
    /// IDispatch, by name.
    /// </summary>
    [ComImport]
    [Guid("49f61759-6663-4802-8d0a-2ac22870b2c6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier()]
    public interface ITerrainRasterLayer70 : ITerraExplorerObject70
    {
        string ID { [return: MarshalAs(UnmanagedType.BStr)] get; }

        string DataSourceWKT
        {
            [return: MarshalAs(UnmanagedType.BStr)] get;
        }
    }

    // The type library's GUIDs of the types below are not in the project, so each is declared as a
    // plain interface.
    public interface ITerraExplorerObject70
    {
    }

    public interface IApplication65
    {
        string ExecutablePath { get; }
    }

    public interface SGWorld65
    {
        IApplication65 Application { get; }
    }

    public interface IApplication70
    {
        string ExecutablePath { get; }
    }

    public interface ICreator70
    {
        ITerrainRasterLayer70 CreateImageryLayer(string FileName, double Left, double Top, double Right,
            double Bottom, double Altitude, string PlugName, string GroupID, string Description);

        ITerrainRasterLayer70 CreateElevationLayer(string FileName, double Left, double Top, double Right,
            double Bottom, double Altitude, string PlugName, string GroupID, string Description);
    }

    public interface IProjectTree70
    {
        void DeleteItem(string ItemID);
    }

    public interface ICoordServices70
    {
        ICoordinateSystem70 CreateCoordinateSystem(string WellKnownText);
    }

    public interface SGWorld70
    {
        IApplication70 Application { get; }

        ICreator70 Creator { get; }

        IProjectTree70 ProjectTree { get; }

        ICoordServices70 CoordServices { get; }
    }
}
