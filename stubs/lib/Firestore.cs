// Stand-in for Google.Cloud.Firestore, which is not served here: the members that src/ calls,
// over documents kept as UTF-8 JSON files, one folder per collection, under the folder that the
// environment variable FIRESTORE_STANDIN_DIR names (default: "firestore" in the working folder).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Cloud.Firestore
{
    public sealed class FirestoreDb
    {
        internal static readonly object FileLock = new object();
        internal string Root { get; }

        private FirestoreDb(string root) => Root = root;

        /// <summary>
        /// projectId is ignored, so every database reads the same folder. The real
        /// FirestoreDb.Create connects to the named project, or detects one from the environment
        /// when it is null.
        /// </summary>
        public static FirestoreDb Create(string projectId = null)
        {
            var root = Environment.GetEnvironmentVariable("FIRESTORE_STANDIN_DIR");
            if (string.IsNullOrEmpty(root)) root = "firestore";
            return new FirestoreDb(Path.GetFullPath(root));
        }

        public CollectionReference Collection(string path) => new CollectionReference(this, path);
    }

    public class Query
    {
        private readonly List<(string Path, object Value)> _filters;
        internal FirestoreDb Database { get; }
        internal string CollectionId { get; }

        internal Query(FirestoreDb db, string collectionId, List<(string, object)> filters)
        {
            Database = db;
            CollectionId = collectionId;
            _filters = filters;
        }

        public Query WhereEqualTo(string fieldPath, object value)
        {
            var filters = new List<(string, object)>(_filters) { (fieldPath, value) };
            return new Query(Database, CollectionId, filters);
        }

        public Task<QuerySnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
        {
            var folder = Path.Combine(Database.Root, CollectionId);
            var docs = new List<DocumentSnapshot>();
            if (Directory.Exists(folder))
            {
                foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                {
                    var id = Path.GetFileNameWithoutExtension(file);
                    var snap = new DocumentReference(Database, CollectionId, id).Read();
                    if (_filters.All(f => snap.TryGetValue(f.Path, out var v) && ValueEquals(v, f.Value)))
                        docs.Add(snap);
                }
            }
            return Task.FromResult(new QuerySnapshot(docs));
        }

        private static bool ValueEquals(object stored, object wanted)
        {
            if (stored == null || wanted == null) return stored == wanted;
            if (stored is string || wanted is string) return stored is string s && wanted is string w && s == w;
            if (stored is bool || wanted is bool) return Equals(stored, wanted);
            return Convert.ToDouble(stored) == Convert.ToDouble(wanted);
        }
    }

    public sealed class CollectionReference : Query
    {
        internal CollectionReference(FirestoreDb db, string id) : base(db, id, new List<(string, object)>()) { }

        public DocumentReference Document(string path) => new DocumentReference(Database, CollectionId, path);
    }

    public sealed class QuerySnapshot
    {
        internal QuerySnapshot(IReadOnlyList<DocumentSnapshot> documents) => Documents = documents;
        public IReadOnlyList<DocumentSnapshot> Documents { get; }
    }

    public sealed class SetOptions
    {
        private SetOptions(bool merge) => Merge = merge;
        internal bool Merge { get; }
        public static SetOptions Overwrite { get; } = new SetOptions(false);
        public static SetOptions MergeAll { get; } = new SetOptions(true);
    }

    public sealed class WriteResult
    {
        internal WriteResult() { }
    }

    public sealed class DocumentReference
    {
        private readonly FirestoreDb _db;
        private readonly string _collection;

        internal DocumentReference(FirestoreDb db, string collection, string id)
        {
            _db = db;
            _collection = collection;
            Id = id;
        }

        internal string Id { get; }
        private string FilePath => Path.Combine(_db.Root, _collection, Id + ".json");

        internal DocumentSnapshot Read()
        {
            lock (FirestoreDb.FileLock)
            {
                if (!File.Exists(FilePath)) return new DocumentSnapshot(Id, null);
                var json = File.ReadAllText(FilePath, System.Text.Encoding.UTF8);
                var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
                return new DocumentSnapshot(Id, (Dictionary<string, object>) FromToken(JToken.Load(reader)));
            }
        }

        public Task<DocumentSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) => Task.FromResult(Read());

        public Task<WriteResult> SetAsync(object documentData, SetOptions options = null, CancellationToken cancellationToken = default)
        {
            // Any object that Newtonsoft.Json can serialize is accepted, using its public
            // properties. The real client takes dictionaries and anonymous types, but other
            // classes must be marked [FirestoreData] or it refuses them.
            var data = (Dictionary<string, object>) FromToken(JToken.FromObject(documentData));
            lock (FirestoreDb.FileLock)
            {
                var current = Read().ToDictionary();
                if (options != null && options.Merge && current != null)
                {
                    Merge(current, data);
                    data = current;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(data, Formatting.Indented), new System.Text.UTF8Encoding(false));
            }
            return Task.FromResult(new WriteResult());
        }

        // Nested maps are merged field by field; any other value replaces the stored one.
        private static void Merge(Dictionary<string, object> target, Dictionary<string, object> source)
        {
            foreach (var kv in source)
            {
                if (kv.Value is Dictionary<string, object> sub && target.TryGetValue(kv.Key, out var old) && old is Dictionary<string, object> oldSub)
                    Merge(oldSub, sub);
                else
                    target[kv.Key] = kv.Value;
            }
        }

        // Values as the Firestore client gives them: maps, lists, long, double, string, bool, null.
        internal static object FromToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return ((JObject) token).Properties().ToDictionary(p => p.Name, p => FromToken(p.Value));
                case JTokenType.Array:
                    return token.Select(FromToken).ToList();
                case JTokenType.Integer:
                    return token.Value<long>();
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                // A stored string stays a string even when it looks like a date, because dates are
                // not parsed on reading. The real client returns Timestamp values for fields
                // stored as timestamps.
                default:
                    return token.ToString();
            }
        }
    }

    public sealed class DocumentSnapshot
    {
        private readonly Dictionary<string, object> _data;

        internal DocumentSnapshot(string id, Dictionary<string, object> data)
        {
            Id = id;
            _data = data;
        }

        public string Id { get; }
        public bool Exists => _data != null;

        public Dictionary<string, object> ToDictionary() => _data;

        public bool ContainsField(string path) => TryGetValue(path, out _);

        public T GetValue<T>(string path)
        {
            if (!TryGetValue(path, out var value))
                throw new InvalidOperationException($"Field {path} not found in document {Id}");
            if (value == null || value is T) return (T) value;
            try
            {
                return (T) Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException)
            {
                throw new InvalidOperationException($"Field {path} of document {Id} is not a {typeof(T).Name}", ex);
            }
        }

        // A dotted path such as "stg.Packer" walks nested maps.
        internal bool TryGetValue(string path, out object value)
        {
            value = null;
            object current = _data;
            foreach (var part in path.Split('.'))
            {
                if (current is not Dictionary<string, object> map || !map.TryGetValue(part, out current))
                    return false;
            }
            value = current;
            return true;
        }
    }
}

namespace Google.Cloud.Firestore.V1
{
    // src/ only imports this namespace; this type gives it something to hold.
    public abstract class FirestoreClient
    {
    }
}
