// Stand-in for the province-map add-on, a GDScript add-on that can't be had here. It is the node
// that Main finds as ProvinceMap2D_Main: one layer "Layer 1" of six rectangular regions, with only
// what ProvinceMapBridge and Main call. Nothing is drawn.
using Godot;

public partial class ProvinceMap2D : Node2D
{
    public ProvinceMap ProvinceMap { get; } = new ProvinceMap();

    public string RenderSource { get; set; } = "";

    /// <summary>
    /// Two regions in the west and four in the east, two north and two south, listed in an order
    /// unlike the territory numbers.
    /// </summary>
    public MapLayer Layer { get; } = new MapLayer("Layer 1",
        new MapRegion(950f, 430f, 1407f, 911f),
        new MapRegion(193f, 500f, 493f, 911f),
        new MapRegion(950f, 90f, 1407f, 430f),
        new MapRegion(193f, 90f, 493f, 500f),
        new MapRegion(493f, 430f, 950f, 911f),
        new MapRegion(493f, 90f, 950f, 430f));

    public MapLayer GetLayerByName(string name) => name == Layer.Name ? Layer : null;

    public void SetProperty(MapRegion region, string property, Variant value)
    {
        region.Data ??= new RegionData();
        region.Data.Set(property, value);
    }

    // The renderer is not rebuilt: the colours are kept in the regions and nothing is drawn.
    public void ForceRedraw()
    {
    }

    /// <summary>A click with mouse button on the region of the territory named.</summary>
    public bool ClickTerritory(string territoryName, long button)
    {
        foreach (Variant v in Layer.Regions)
        {
            var region = (MapRegion)v.AsGodotObject();
            if (region.Data?.GetTerritoryName() == territoryName)
            {
                EmitSignal("region_clicked", region, Layer, button);
                return true;
            }
        }
        return false;
    }
}

/// <summary>The map's geometry service.</summary>
public class ProvinceMap : GodotObject
{
    public Godot.Collections.Array GetResolvedPolygons(MapRegion region)
    {
        var polygons = new Godot.Collections.Array();
        foreach (Vector2[] polygon in region.Polygons)
            polygons.Add(polygon);
        return polygons;
    }
}

public class MapLayer : GodotObject
{
    public string Name { get; }

    public Godot.Collections.Array Regions { get; } = new Godot.Collections.Array();

    public MapLayer(string name, params MapRegion[] regions)
    {
        Name = name;
        foreach (MapRegion region in regions)
            Regions.Add(region);
    }
}

public class MapRegion : GodotObject
{
    public RegionData Data { get; set; }

    public Vector2 Center { get; set; }

    public Color Color { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);

    public Vector2[][] Polygons { get; set; }

    public MapRegion(float left, float top, float right, float bottom)
    {
        Polygons = new[]
        {
            new[] { new Vector2(left, top), new Vector2(right, top), new Vector2(right, bottom), new Vector2(left, bottom) },
        };
        Center = new Vector2((left + right) / 2f, (top + bottom) / 2f);
    }
}

/// <summary>What set_property writes into a region: the number of its territory.</summary>
public class RegionData : GodotObject
{
    private static readonly string[] TerritoryNames = { "漢中", "許昌", "鄴", "成都", "江夏", "建業" };

    public int Territory { get; set; }

    public string GetTerritoryName() => TerritoryNames[Territory];
}
