// 替身 ESI：程序各服务调用的全部路径，数据取自 EveStubData/esi.json。
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EveStub;

internal static class EsiRoutes
{
    private static readonly string[] Datasources = ["tranquility", "serenity", "infinity"];

    public static void Map(RouteGroupBuilder esi, JsonObject data, SsoState sso)
    {
        JsonNode?[] Array(string key) => data[key]!.AsArray().ToArray();
        JsonNode? Find(string key, string idField, long id) => Array(key).FirstOrDefault(n => n.Long(idField) == id);

        esi.AddEndpointFilter(async (context, next) =>
            Datasources.Contains(context.HttpContext.Request.Query["datasource"].ToString())
                ? await next(context)
                : Esi.Error(400, "Invalid datasource"));

        esi.MapGet("/status/", (HttpContext ctx) => Esi.Json(ctx, data["status"]!.DeepClone(), 30));

        esi.MapGet("/markets/prices/", (HttpContext ctx) => Esi.Json(ctx, data["prices"]!.DeepClone(), 3600));

        esi.MapGet("/markets/{regionId:int}/orders/", (HttpContext ctx, int regionId) =>
        {
            if (!Array("regions").Any(r => r!.GetValue<int>() == regionId)) return Esi.Error(404, "Region not found");
            var orderType = ctx.Request.Query["order_type"].ToString() is { Length: > 0 } t ? t : "all";
            var typeId = long.TryParse(ctx.Request.Query["type_id"], out var id) ? id : (long?)null;
            var orders = Array("orders").Where(o =>
                o.Long("region_id") == regionId
                && (typeId is null || o.Long("type_id") == typeId)
                && (orderType == "all" || o!["is_buy_order"]!.GetValue<bool>() == (orderType == "buy"))).ToList();
            return Esi.Paged(ctx, orders);
        });

        esi.MapGet("/markets/{regionId:int}/history/", (HttpContext ctx, int regionId) =>
        {
            if (!long.TryParse(ctx.Request.Query["type_id"], out var typeId)) return Esi.Error(400, "Missing type_id");
            if (Find("types", "type_id", typeId) is null) return Esi.Error(404, "Type not found!");
            var series = Array("history").FirstOrDefault(h => h.Long("region_id") == regionId && h.Long("type_id") == typeId);
            var today = DateTime.UtcNow.Date;
            var days = series?["days"]!.AsArray()
                .OrderByDescending(d => d.Long("days_ago"))
                .Select(d =>
                {
                    var day = d!.DeepClone().AsObject();
                    day.Remove("days_ago");
                    day["date"] = today.AddDays(-d.Long("days_ago")).ToString("yyyy-MM-dd");
                    return (JsonNode)day;
                }).ToArray() ?? [];
            return Esi.Json(ctx, new JsonArray(days), 3600);
        });

        esi.MapGet("/markets/groups/{groupId:int}/", (HttpContext ctx, int groupId) =>
        {
            if (Find("market_groups", "market_group_id", groupId) is not { } group) return Esi.Error(404, "Market group not found");
            var body = group.DeepClone().AsObject();
            body["name"] = Esi.Name(ctx, group);
            body.Remove("name_zh");
            body["types"] = new JsonArray(Array("types").Where(t => t!["market_group_id"]?.GetValue<int>() == groupId)
                .Select(t => (JsonNode)t.Long("type_id")).ToArray());
            return Esi.Json(ctx, body, 3600);
        });

        esi.MapGet("/route/{from:int}/{to:int}/", (HttpContext ctx, int from, int to) =>
        {
            var edges = Array("stargates").Select(e => (A: e![0]!.GetValue<int>(), B: e[1]!.GetValue<int>())).ToList();
            var previous = new Dictionary<int, int> { [from] = from };
            var queue = new Queue<int>([from]);
            while (queue.Count > 0 && !previous.ContainsKey(to))
            {
                var here = queue.Dequeue();
                foreach (var next in edges.Where(e => e.A == here).Select(e => e.B).Concat(edges.Where(e => e.B == here).Select(e => e.A)))
                    if (previous.TryAdd(next, here)) queue.Enqueue(next);
            }
            if (!previous.ContainsKey(to) || !edges.Any(e => e.A == from || e.B == from)) return Esi.Error(404, "No route found");
            var path = new List<int> { to };
            while (path[^1] != from) path.Add(previous[path[^1]]);
            path.Reverse();
            return Esi.Json(ctx, new JsonArray(path.Select(s => (JsonNode)s).ToArray()), 86400);
        });

        esi.MapGet("/universe/types/", (HttpContext ctx) =>
            Esi.Paged(ctx, Array("types").Select(t => (JsonNode?)t.Long("type_id")).ToList(), 3600));

        esi.MapPost("/universe/names/", async (HttpContext ctx) =>
        {
            long[]? ids;
            try { ids = await JsonSerializer.DeserializeAsync<long[]>(ctx.Request.Body); }
            catch (JsonException) { return Esi.Error(400, "Invalid body"); }
            if (ids is not { Length: > 0 }) return Esi.Error(400, "ids is empty");
            var names = new List<JsonNode>();
            foreach (var id in ids.Distinct())
            {
                var (node, category) = Find("types", "type_id", id) is { } t ? (t, "inventory_type")
                    : Find("stations", "station_id", id) is { } s ? (s, "station")
                    : data["character"].Long("character_id") == id ? (data["character"], "character")
                    : (null, "");
                if (node is null) return Esi.Error(404, "Ensure all IDs are valid before resolving.");
                names.Add(new JsonObject { ["id"] = id, ["name"] = Esi.Name(ctx, node), ["category"] = category });
            }
            return Esi.Json(ctx, new JsonArray(names.ToArray()), 3600);
        });

        esi.MapGet("/universe/stations/{stationId:long}/", (HttpContext ctx, long stationId) =>
        {
            if (Find("stations", "station_id", stationId) is not { } station) return Esi.Error(404, "Station not found");
            var body = station.DeepClone().AsObject();
            body["name"] = Esi.Name(ctx, station);
            body.Remove("name_zh");
            return Esi.Json(ctx, body, 3600);
        });

        esi.MapGet("/universe/structures/{structureId:long}/", (HttpContext ctx, long structureId) =>
        {
            if (sso.Authorize(ctx, null, "esi-universe.read_structures.v1") is { } denied) return denied;
            return Find("structures", "structure_id", structureId) is { } structure
                ? Esi.Json(ctx, structure.DeepClone(), 3600)
                : Esi.Error(404, "Structure not found");
        });

        esi.MapGet("/industry/systems/", (HttpContext ctx) => Esi.Json(ctx, data["industry_systems"]!.DeepClone(), 3600));

        esi.MapGet("/loyalty/stores/{corporationId:int}/offers/", (HttpContext ctx, int corporationId) =>
            data["loyalty_offers"]![corporationId.ToString()] is { } offers
                ? Esi.Json(ctx, offers.DeepClone(), 3600)
                : Esi.Error(404, "Unable to load store"));

        esi.MapGet("/characters/{characterId:long}/", (HttpContext ctx, long characterId) =>
            data["character"].Long("character_id") == characterId
                ? Esi.Json(ctx, data["character"]!.DeepClone(), 3600)
                : Esi.Error(404, "Character not found"));

        // 以下为角色授权接口：校验本服务签发的令牌、角色与权限。
        void Private(string path, string scope, Func<HttpContext, IResult> answer) =>
            esi.MapGet("/characters/{characterId:long}/" + path, (HttpContext ctx, long characterId) =>
                sso.Authorize(ctx, characterId, scope) ?? answer(ctx));

        Private("assets/", "esi-assets.read_assets.v1", ctx => Esi.Paged(ctx, Array("assets"), 3600));
        Private("orders/", "esi-markets.read_character_orders.v1", ctx => Esi.Json(ctx, data["character_orders"]!.DeepClone(), 1200));
        Private("blueprints/", "esi-characters.read_blueprints.v1", ctx => Esi.Paged(ctx, Array("blueprints"), 3600));
        Private("wallet/", "esi-wallet.read_character_wallet.v1", ctx => Esi.Json(ctx, data["wallet"]!.DeepClone(), 120));
        Private("loyalty/points/", "esi-characters.read_loyalty.v1", ctx => Esi.Json(ctx, data["loyalty_points"]!.DeepClone(), 3600));
    }
}
