/*
 * Checks how ProvinceMapBridge fits the game's six territories to a ProvinceMap2D's regions, using
 * where each region lies, and how it colours them from a GameManager. Each test starts from a
 * freshly built map and changes one region first when a case needs it.
 */
using System.Linq;
using Godot;
using Xunit;

public class ProvinceMapBridgeTests
{
    /// <summary>
    /// Reads a region from the map's layer by index, in the order the layer lists them.
    /// </summary>
    private static MapRegion Region(ProvinceMap2D map, int index) => (MapRegion)map.Layer.Regions[index].AsGodotObject();

    [Fact]
    public void Assign_LeavesALayerWithoutSixRegionsUnassigned()
    {
        var map = new ProvinceMap2D();
        // With five regions left the assignment is skipped, and every region keeps null Data.
        map.Layer.Regions.RemoveAt(0);

        ProvinceMapBridge.AssignTerritoriesByPosition(map);

        Assert.All(map.Layer.Regions, v => Assert.Null(((MapRegion)v.AsGodotObject()).Data));
    }

    [Fact]
    public void Assign_FallsBackToTheCenterOfARegionWithNoPolygons()
    {
        var map = new ProvinceMap2D();
        // The north-west region, with no shape, is centred south of the south-west one.
        MapRegion moved = Region(map, 3);
        moved.Polygons = new Vector2[0][];
        moved.Center = new Vector2(343f, 800f);

        ProvinceMapBridge.AssignTerritoriesByPosition(map);

        Assert.Equal("成都", moved.Data.GetTerritoryName());
        // The two regions swap: region 1, which normally gets 成都, now gets 漢中.
        Assert.Equal("漢中", Region(map, 1).Data.GetTerritoryName());
    }

    [Fact]
    public void UpdateColors_LightensTheSelectedTerritory()
    {
        var map = new ProvinceMap2D();
        ProvinceMapBridge.AssignTerritoriesByPosition(map);
        var gm = new GameManager();
        gm.SetupInitialData();

        ProvinceMapBridge.UpdateColors(map, gm, "成都");

        // Region 1 is 成都 and region 3 is 漢中. Both belong to 蜀, so only the selected one is
        // lightened.
        Assert.Equal(Main.FactionColor("蜀").Lightened(0.45f), Region(map, 1).Color);
        Assert.Equal(Main.FactionColor("蜀"), Region(map, 3).Color);
    }
}
