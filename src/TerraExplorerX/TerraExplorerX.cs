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
    /// Derives from ITerraExplorerObject70, so the base interface's members precede these in the
    /// vtable.
    /// </summary>
    [ComImport]
    [Guid("49f61759-6663-4802-8d0a-2ac22870b2c6")]
    [TypeIdentifier()]
    public interface ITerrainRasterLayer70 : ITerraExplorerObject70
    {
        string ID { [return: MarshalAs(UnmanagedType.BStr)] get; }

        string DataSourceWKT
        {
            [return: MarshalAs(UnmanagedType.BStr)] get;
        }
    }
}
