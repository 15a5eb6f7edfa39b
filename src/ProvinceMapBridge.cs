/*
 * Drives a GDScript map node through dynamic Get, Set and Call on opaque GodotObjects. Both public
 * entry points look up the territory layer by name, walk its regions array and end with
 * force_redraw so the changes become visible. AssignTerritoriesByPosition computes an
 * area-weighted centroid for each region from the province map's resolved polygons. It then sorts
 * those centroids on x and y into fixed slots and writes each slot's territory index. UpdateColors
 * reads each region's territory name, looks up its owner in GameManager and writes a faction
 * color, lightened for the selected territory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

/// <summary>
/// Province Map Pro（GDScript製アドオン）との連携を一手に担うブリッジ。
///
/// アドオンの Region リソースは不透明な GodotObject として扱い、プロパティの読み書きと
/// メソッド呼び出し（get_layer_by_name / set_property / force_redraw など）だけで操作する。
///
/// 重心は `get_resolved_polygons()` の図形から面積加重で算出し、図形が得られないときだけ
/// Region.center を使う。
///
/// 領有割り当てポリシー: 領有の真理源はデータ側（Territory.Owner）で、マップの色は
/// 領有データから一方向に導出する。
/// </summary>
public static class ProvinceMapBridge
{
    // 領土を描くレイヤー名
    const string TerritoryLayerName = "Layer 1";

    /// <summary>
    /// Layer 1 の 6 リージョンを、重心の配置に基づいて territory に割り当て、再描画する。
    /// リージョン数が 6 でなければ警告を出して中止する。
    /// </summary>
    public static void AssignTerritoriesByPosition(Node2D mapNode)
    {
        GodotObject layer = ResolveLayer(mapNode);
        if (layer is null) return;

        // The six-slot layout below needs exactly as many regions as TerritoryNames has entries,
        // so any other count stops before anything is written.
        Godot.Collections.Array regionsArr = layer.Get("regions").AsGodotArray();
        if (regionsArr.Count != TerritoryNames.Length)
        {
            GD.PushWarning($"ProvinceMapBridge: Layer 1 のリージョン数が {regionsArr.Count}（想定{TerritoryNames.Length}）のため割り当てを中止します。");
            return;
        }
   
        // The map node's province_map object is what Centroid asks for resolved polygons; it is
        // fetched once and shared by all regions.
        GodotObject provinceMap = mapNode.Get("province_map").AsGodotObject();

        // ① 全リージョンの重心を計算
        var stats = new List<(GodotObject Region, Vector2 C)>();
        foreach (Variant v in regionsArr)
        {
            GodotObject region = v.AsGodotObject();
            stats.Add((region, Centroid(provinceMap, region)));
        }

        // ② x の小さい 2つを西半分、残り 4つを東半分とする
        //    territory 番号は 0漢中 1許昌 2鄴 3成都 4江夏 5建業
        //    ③ 西半分は y 小→territory 0（漢中）、y 大→territory 3（成都）
        //    ④ 東半分は y で北 2つ・南 2つに分け、
        //       北は x 小→territory 1（許昌）、x 大→territory 2（鄴）
        //       南は x 小→territory 4（江夏）、x 大→territory 5（建業）
        var byX = stats.OrderBy(it => it.C.X).ToList();
        // Only the two regions with the smallest centroid x count as west; after sorting by y,
        // index 0 is the northern one. With 6 regions this always leaves exactly four for east.
        var west = byX.Take(2).OrderBy(it => it.C.Y).ToList();
        var east = byX.Skip(2).OrderBy(it => it.C.Y).ToList();

        // The four eastern regions are already ordered by y, so Take(2) gives the northern pair
        // and Skip(2) the southern pair; each pair is then ordered by x so index 0 is the western
        // one.
        var northSorted = east.Take(2).OrderBy(it => it.C.X).ToList();
        var southSorted = east.Skip(2).OrderBy(it => it.C.X).ToList();

        // Each slot gets a fixed territory index that also indexes TerritoryNames, so these
        // numbers must stay in 0..5. Regions with equal coordinates keep their input order because
        // OrderBy is stable.
        var assignments = new List<(GodotObject Region, Vector2 C, int Territory)>
        {
            (west[0].Region, west[0].C, 0),

            (west[1].Region, west[1].C, 3),
            (northSorted[0].Region, northSorted[0].C, 1),
            (northSorted[1].Region, northSorted[1].C, 2),
            (  southSorted[0].Region,   southSorted[0].C, 4),
            (  southSorted[1].Region,   southSorted[1].C, 5)
        };

        GD.Print("=== territory 割り当て（重心(x,y) → territory名） ===");
        foreach (var (region, c, t) in assignments)
        {
            mapNode.Call("set_property", region, "territory", t);

            GD.Print($"  重心({c.X,4:F0}, {c.Y,4:F0}) → territory {t} ({TerritoryNames[t]})");
        }

        // One redraw after all six writes, not one per region.
        mapNode.Call("force_redraw");
    }

    /// <summary>
    /// 各リージョンを所有勢力の色で塗り、選択中の領土は明るくして再描画する。
    /// </summary>
    public static void UpdateColors(Node2D mapNode, GameManager gm, string selectedName = null)
    {
        if (gm is null) return;

        // Points the map's render_source at the same layer name that ResolveLayer looks up below.
        mapNode.Set("render_source", TerritoryLayerName);
        GodotObject layer = ResolveLayer(mapNode);
        if (layer is null) return;

        Godot.Collections.Array regionsArr = layer.Get("regions").AsGodotArray();
        GD.Print("=== マップ色更新（territory名 / 所有勢力 / 設定色） ===");
        foreach (Variant v in regionsArr)
        {
            GodotObject region = v.AsGodotObject();
            GodotObject data = region.Get("data").AsGodotObject();
            // A region without a data object has no territory name and keeps its current color.
            if (data is null) continue;

            string name = data.Call("get_territory_name").AsString();
            // An unknown territory and a null Owner both become the empty string, which goes to
            // Main.FactionColor and is logged as an unknown owner.
            string owner = gm.GetTerritory(name)?.Owner ?? "";
            Color color = Main.FactionColor(owner);
            bool selected = selectedName != null && name == selectedName;
            // Lightened(0.45f) moves each channel 45% toward white, so pure red (1,0,0) becomes
            // (1,0.45,0.45).
            if (selected)
                color = color.Lightened(0.45f);

            region.Set("color", color);
            GD.Print($"  {name} / {(owner.Length == 0 ? "(所有者不明)" : owner)} / #{color.ToHtml(false)}{(selected ? " [選択中]" : "")}");
        }

        mapNode.Call("force_redraw");
    }

    /// <summary>
    /// Returns the layer named by TerritoryLayerName, or null after a warning when the map node or
    /// the layer is missing; both callers return early on null.
    /// </summary>
    static GodotObject ResolveLayer(Node2D mapNode)
    {
        if (mapNode is null)
        {
            GD.PushWarning("ProvinceMapBridge: mapNode が null です（ProvinceMap2D_Main を取得できていない）。");
            return null;
        }

        GodotObject layer = mapNode.Call("get_layer_by_name", TerritoryLayerName).AsGodotObject();
        if (layer is null)
            GD.PushWarning("ProvinceMapBridge: レイヤー 'Layer 1' が見つかりません。");
        return layer;
    }

    // 解決済み多角形の面積加重重心。図形がなければ Region.center を返す。
    static Vector2 Centroid(GodotObject provinceMap, GodotObject region)
    {
        // Shoelace formula per polygon: the summed cross products are twice the signed area, and
        // cx/(6*area) is that polygon's centroid. Each centroid is weighted by its absolute area,
        // so separate pieces of one region combine by size.
        double totalArea = 0, sumX = 0, sumY = 0;
        Godot.Collections.Array polygons = provinceMap.Call("get_resolved_polygons", region).AsGodotArray();
        foreach (Variant p in polygons)
        {
            Vector2[] pts = p.AsVector2Array();
            int n = pts.Length;
            // Fewer than three points enclose no area.
            if (n < 3) continue;

            double area = 0, cx = 0, cy = 0;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = pts[i];
                Vector2 b = pts[(i + 1) % n];
                // The cross product is computed in double to keep precision with large
                // coordinates.
                double cross = (double)a.X * b.Y - (double)b.X * a.Y;
                area += cross;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
            }
            area *= 0.5;
            // Dividing by the signed area makes the centroid independent of winding direction, and
            // the absolute value keeps the weight positive. For the unit square
            // (0,0),(1,0),(1,1),(0,1) the cross terms are 0,1,1,0, which give area 1 and cx = cy =
            // 3, so the centroid is (0.5,0.5) with weight 1.
            double weight = Math.Abs(area);
            // Zero-area polygons are left out, which also avoids dividing by zero.
            if (weight > 0)
            {
                sumX += cx / (6 * area) * weight;
                sumY += cy / (6 * area) * weight;
                totalArea += weight;
            }
        }

        if (totalArea > 0)
            return new Vector2((float)(sumX / totalArea), (float)(sumY / totalArea));
        // The region's stored center is used only when no polygon contributed any area.
        return region.Get("center").AsVector2();
    }

    /// <summary>
    /// Indexed by territory number in the slot order used by the assignment; its length also sets
    /// the required region count.
    /// </summary>
    static readonly string[] TerritoryNames = { "漢中", "許昌", "鄴", "成都", "江夏", "建業" };
}
