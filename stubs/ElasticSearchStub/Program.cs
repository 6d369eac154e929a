// Elasticsearch stand-in: NOT Elasticsearch. A small in-memory server for the tests and the example,
// answering the calls the module's NEST client makes (GET /, index, _bulk, delete, get, _search).
// Fields follow Elasticsearch's dynamic mapping: a string is analysed text (lower-cased, split on what
// is not a letter or digit) with an exact ".keyword" sub-field, an ISO date string is a date, bools
// and numbers are exact. Start it with: dotnet run -- --urls http://127.0.0.1:PORT
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var indices = new Dictionary<string, Dictionary<string, JsonObject>>();
var app = WebApplication.CreateBuilder(args).Build();
app.Use(async (context, next) =>
{
    context.Response.Headers["X-Elastic-Product"] = "Elasticsearch";
    await next();
});

app.MapGet("/", () => Results.Json(new
{
    name = "stand-in", cluster_name = "stand-in", tagline = "You Know, for Search",
    version = new { number = "7.17.0", build_flavor = "default", lucene_version = "8.11.1" }
}));

app.MapMethods("/{index}/_doc/{id}", new[] { "PUT", "POST" }, async (string index, string id, HttpRequest request) =>
{
    var document = (JsonObject)(await JsonNode.ParseAsync(request.Body))!;
    var created = Store(index, id, document);
    return Results.Json(WriteResult(index, id, created ? "created" : "updated"), statusCode: created ? 201 : 200);
});

app.MapDelete("/{index}/_doc/{id}", (string index, string id) =>
{
    bool removed;
    lock (indices) removed = indices.TryGetValue(index, out var docs) && docs.Remove(id);
    return Results.Json(WriteResult(index, id, removed ? "deleted" : "not_found"), statusCode: removed ? 200 : 404);
});

app.MapGet("/{index}/_doc/{id}", (string index, string id) =>
{
    JsonObject? document = null;
    lock (indices) document = indices.TryGetValue(index, out var docs) && docs.TryGetValue(id, out var d) ? (JsonObject)d.DeepClone() : null;
    return document == null
        ? Results.Json(new { _index = index, _id = id, found = false }, statusCode: 404)
        : Results.Json(new JsonObject { ["_index"] = index, ["_id"] = id, ["_version"] = 1, ["_seq_no"] = 0, ["_primary_term"] = 1, ["found"] = true, ["_source"] = document });
});

async Task<IResult> Bulk(string? index, HttpRequest request)
{
    var lines = (await new StreamReader(request.Body).ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
    var items = new JsonArray();
    for (var i = 0; i < lines.Length; i++)
    {
        var action = JsonNode.Parse(lines[i])!.AsObject().First();
        var target = index ?? (string)action.Value!["_index"]!;
        var id = (string?)action.Value!["_id"] ?? Guid.NewGuid().ToString("N");
        string result;
        if (action.Key == "delete")
        {
            lock (indices) result = indices.TryGetValue(target, out var docs) && docs.Remove(id) ? "deleted" : "not_found";
        }
        else
        {
            // Every action but delete stores the next line whole. Here create overwrites an
            // existing id, where Elasticsearch rejects it with a conflict. An update line is
            // stored as the document, where Elasticsearch merges it as a partial doc.
            result = Store(target, id, (JsonObject)JsonNode.Parse(lines[++i])!) ? "created" : "updated";
        }

        var status = result == "created" ? 201 : result == "not_found" ? 404 : 200;
        items.Add(new JsonObject { [action.Key] = new JsonObject { ["_index"] = target, ["_id"] = id, ["_version"] = 1, ["result"] = result, ["status"] = status } });
    }

    return Results.Json(new JsonObject { ["took"] = 1, ["errors"] = false, ["items"] = items });
}

app.MapPost("/_bulk", (HttpRequest request) => Bulk(null, request));
app.MapPost("/{index}/_bulk", (string index, HttpRequest request) => Bulk(index, request));

async Task<IResult> Search(string index, HttpRequest request)
{
    var body = request.ContentLength > 0 || request.Headers.TransferEncoding.Count > 0
        ? (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject()
        : new JsonObject();
    List<(string Id, JsonObject Source)> documents;
    lock (indices)
    {
        if (!indices.TryGetValue(index, out var docs))
        {
            return Results.Json(new { error = new { type = "index_not_found_exception", reason = "no such index [" + index + "]" }, status = 404 }, statusCode: 404);
        }

        documents = docs.Select(x => (x.Key, (JsonObject)x.Value.DeepClone())).ToList();
    }

    // Scores here are counts of matched words, or 1, unlike Elasticsearch, which scores by BM25
    // relevance, so ordering by _score can differ.
    var hits = documents.Select(x => (x.Id, x.Source, Score: body["query"] == null ? 1.0 : Score(body["query"]!, x.Source)))
        .Where(x => x.Score != null).ToList();
    var sorts = body["sort"] is JsonArray sortArray ? sortArray.ToList() : body["sort"] != null ? new List<JsonNode?> { body["sort"] } : new List<JsonNode?>();
    var ordered = hits.OrderBy(x => 0);
    foreach (var sort in sorts)
    {
        var (field, descending) = sort is JsonObject o
            ? (o.First().Key, (o.First().Value is JsonObject options ? (string?)options["order"] : (string?)o.First().Value) == "desc")
            : ((string)sort!, (string)sort! == "_score");
        // A text field sorts here by its first raw string, while Elasticsearch refuses to sort on
        // an analysed text field without fielddata and expects its .keyword form.
        IComparable? Key((string Id, JsonObject Source, double? Score) hit) =>
            field == "_score" ? hit.Score : Values(hit.Source, field).Select(v => SortKey(v.Value, v.Kind)).FirstOrDefault();
        // Documents without a value come last in both orders, as in Elasticsearch.
        ordered = ordered.ThenBy(x => Key(x) == null ? 1 : 0);
        ordered = descending ? ordered.ThenByDescending(Key, Comparer<IComparable?>.Default) : ordered.ThenBy(Key, Comparer<IComparable?>.Default);
    }

    var sorted = sorts.Count == 0 ? hits.OrderByDescending(x => x.Score).ToList() : ordered.ToList();
    var from = (int?)body["from"] ?? 0;
    var size = (int?)body["size"] ?? 10;
    var page = new JsonArray(sorted.Skip(from).Take(size)
        .Select(x => (JsonNode)new JsonObject { ["_index"] = index, ["_type"] = "_doc", ["_id"] = x.Id, ["_score"] = x.Score, ["_source"] = x.Source }).ToArray());
    // The total counts every hit with relation eq, unlike Elasticsearch, which by default stops
    // counting at 10,000 and then reports gte.
    return Results.Json(new JsonObject
    {
        ["took"] = 1, ["timed_out"] = false,
        ["_shards"] = new JsonObject { ["total"] = 1, ["successful"] = 1, ["skipped"] = 0, ["failed"] = 0 },
        ["hits"] = new JsonObject
        {
            ["total"] = new JsonObject { ["value"] = sorted.Count, ["relation"] = "eq" },
            ["max_score"] = sorted.Count == 0 ? null : sorted.Max(x => x.Score),
            ["hits"] = page
        }
    });
}

app.MapMethods("/{index}/_search", new[] { "GET", "POST" }, (string index, HttpRequest request) => Search(index, request));

app.Run();

bool Store(string index, string id, JsonObject document)
{
    lock (indices)
    {
        if (!indices.TryGetValue(index, out var docs)) indices[index] = docs = new Dictionary<string, JsonObject>();
        var created = !docs.ContainsKey(id);
        // A stored document is found by search at once, unlike Elasticsearch, where it shows only
        // after the next refresh.
        docs[id] = document;
        return created;
    }
}

// Every write reports _version 1 and _seq_no 0, unlike Elasticsearch, which raises both on each
// change to a document.
object WriteResult(string index, string id, string result) => new
{
    _index = index, _type = "_doc", _id = id, _version = 1, result, _seq_no = 0, _primary_term = 1,
    _shards = new { total = 1, successful = 1, failed = 0 }
};

// The score of a matching document, null where it does not match.
double? Score(JsonNode query, JsonObject document)
{
    var (type, body) = query.AsObject().First();
    switch (type)
    {
        case "match_all":
            return 1;
        case "bool":
            return BoolScore(body!.AsObject(), document);
        case "term":
        {
            var (field, value) = FieldAndValue(body!, "value");
            return Values(document, field).Any(v => v.Kind == Kind.Text
                ? Analyse(Text(v.Value)).Contains(Text(value))
                : Compare(v.Value, v.Kind, value) == 0) ? 1 : null;
        }
        case "match":
        {
            var (field, value) = FieldAndValue(body!, "query");
            var words = Analyse(Text(value));
            var tokens = Terms(document, field).ToHashSet();
            var matched = words.Count(tokens.Contains);
            return matched > 0 && matched >= Required(body![field]!["minimum_should_match"], words.Count) ? matched : null;
        }
        case "multi_match":
        {
            var words = Analyse((string)body!["query"]!);
            var prefix = (string?)body["type"] == "bool_prefix";
            double? best = null;
            foreach (var entry in body["fields"]!.AsArray().Select(x => ((string)x!).Split('^')))
            {
                var tokens = Values(document, entry[0]).SelectMany(v => Analyse(Text(v.Value))).ToHashSet();
                var matched = words.Select((w, i) => prefix && i == words.Count - 1 ? tokens.Any(t => t.StartsWith(w)) : tokens.Contains(w)).Count(x => x);
                var boost = entry.Length > 1 ? double.Parse(entry[1], CultureInfo.InvariantCulture) : 1;
                if (matched > 0 && matched >= Required(body["minimum_should_match"], words.Count)) best = Math.Max(best ?? 0, matched * boost);
            }

            return best;
        }
        case "wildcard":
        {
            var (field, value) = FieldAndValue(body!, "value");
            var ignoreCase = body![field] is JsonObject options && (bool?)options["case_insensitive"] == true;
            var pattern = new Regex("^" + Regex.Escape(Text(value)).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.Singleline | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));
            return Terms(document, field).Any(pattern.IsMatch) ? 1 : null;
        }
        case "range":
        {
            var (field, bounds) = body!.AsObject().First();
            return Values(document, field).Any(v => bounds!.AsObject().All(b => b.Value == null || b.Key switch
            {
                "gt" => Compare(v.Value, v.Kind, b.Value) > 0,
                "gte" => Compare(v.Value, v.Kind, b.Value) >= 0,
                "lt" => Compare(v.Value, v.Kind, b.Value) < 0,
                "lte" => Compare(v.Value, v.Kind, b.Value) <= 0,
                _ => true
            })) ? 1 : null;
        }
        case "exists":
            return Values(document, (string)body!["field"]!).Any() ? 1 : null;
        default:
            // Query types not handled above throw, so the request fails, unlike Elasticsearch,
            // which supports many more, such as prefix and terms.
            throw new NotSupportedException("query " + type);
    }
}

double? BoolScore(JsonObject body, JsonObject document)
{
    List<JsonNode> Clauses(string name) => body[name] switch
    {
        JsonArray array => array.Where(x => x != null).Select(x => x!).ToList(),
        JsonObject single => new List<JsonNode> { single },
        _ => new List<JsonNode>()
    };

    double score = 0;
    foreach (var clause in Clauses("must").Concat(Clauses("filter")))
    {
        var s = Score(clause, document);
        if (s == null) return null;
        score += s.Value;
    }

    if (Clauses("must_not").Any(x => Score(x, document) != null)) return null;
    var should = Clauses("should").Select(x => Score(x, document)).ToList();
    var required = body["minimum_should_match"] != null
        ? Required(body["minimum_should_match"], should.Count)
        : Clauses("must").Count + Clauses("filter").Count == 0 && should.Count > 0 ? 1 : 0;
    if (should.Count(x => x != null) < required) return null;
    return score + should.Sum(x => x ?? 0) + (score == 0 && should.Count == 0 ? 1 : 0);
}

// How many of count optional clauses must match: "75%", "2", "-1" or "-25%" as in Elasticsearch.
int Required(JsonNode? minimumShouldMatch, int count)
{
    if (minimumShouldMatch == null) return 1;
    var text = Text(minimumShouldMatch);
    var percent = text.EndsWith('%');
    var number = double.Parse(text.TrimEnd('%'), CultureInfo.InvariantCulture);
    var value = percent ? (int)(count * Math.Abs(number) / 100) : (int)Math.Abs(number);
    return Math.Clamp(number < 0 ? count - value : value, 1, Math.Max(count, 1));
}

(string Field, JsonNode? Value) FieldAndValue(JsonNode body, string name)
{
    var (field, value) = body.AsObject().First();
    return (field, value is JsonObject options ? options[name] : value);
}

// The values a field holds in a document with their mapped kind; "x.keyword" is the exact form of text x.
IEnumerable<(JsonNode Value, Kind Kind)> Values(JsonObject document, string field)
{
    JsonNode? node = document;
    var keyword = false;
    var parts = field.Split('.');
    for (var i = 0; i < parts.Length; i++)
    {
        if (node is JsonObject o && o.TryGetPropertyValue(parts[i], out var child)) node = child;
        else if (i == parts.Length - 1 && parts[i] == "keyword") keyword = true;
        else return Enumerable.Empty<(JsonNode, Kind)>();
    }

    var values = node is JsonArray array ? array.ToList() : new List<JsonNode?> { node };
    return values.Where(x => x is JsonValue).Select(x => (x!, KindOf(x!)))
        .Where(x => keyword ? x.Item2 == Kind.Text : x.Item2 != Kind.Object)
        .Select(x => (x.Item1, keyword ? Kind.Keyword : x.Item2));
}

// The terms a field holds: the words of analysed text, else the whole value.
IEnumerable<string> Terms(JsonObject document, string field) =>
    Values(document, field).SelectMany(v => v.Kind == Kind.Text ? Analyse(Text(v.Value)) : new List<string> { Text(v.Value) });

// Each stored value is typed on its own, unlike Elasticsearch, whose dynamic mapping fixes a
// field's type from the first document that holds it.
Kind KindOf(JsonNode value) => value.GetValueKind() switch
{
    System.Text.Json.JsonValueKind.String => ParseDate(value) != null ? Kind.Date : Kind.Text,
    System.Text.Json.JsonValueKind.Number => Kind.Number,
    System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False => Kind.Bool,
    _ => Kind.Object
};

DateTimeOffset? ParseDate(JsonNode? value)
{
    // Date math such as "2026-01-01||+1d" is anchored on the part before "||".
    var text = Text(value).Split("||")[0];
    return Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}([T ][\d:.]+)?(Z|[+-]\d{2}:?\d{2})?$")
           && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : null;
}

IComparable? SortKey(JsonNode value, Kind kind) => kind switch
{
    Kind.Date => ParseDate(value),
    Kind.Number => (double)value,
    Kind.Bool => (bool)value,
    _ => Text(value)
};

// Compares a document value with a query value in the field's kind.
int? Compare(JsonNode value, Kind kind, JsonNode? other) => kind switch
{
    Kind.Date => ParseDate(other) is { } date ? ParseDate(value)!.Value.CompareTo(date) : null,
    Kind.Number => double.TryParse(Text(other), CultureInfo.InvariantCulture, out var number) ? ((double)value).CompareTo(number) : null,
    _ => string.CompareOrdinal(Text(value), Text(other))
};

string Text(JsonNode? value) => value switch
{
    null => "",
    JsonValue v when v.GetValueKind() == System.Text.Json.JsonValueKind.String => (string)v!,
    _ => value.ToJsonString()
};

List<string> Analyse(string text) => Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(x => x.Length > 0).ToList();

enum Kind
{
    Text,
    Keyword,
    Date,
    Number,
    Bool,
    Object
}
