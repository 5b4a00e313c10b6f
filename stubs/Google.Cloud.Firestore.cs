// Stand-in for the Google.Cloud.Firestore package, which the NuGet registry here does not serve;
// a kiosk build takes the real package from NuGet where it is served. It holds only what
// FirestoreService calls, and keeps each document as a JSON file beside the credentials file that
// GOOGLE_APPLICATION_CREDENTIALS names: firestore/<projectId>/<collection>/<document>.json.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Google.Cloud.Firestore
{
    public sealed class FirestoreDb
    {
        private readonly string _folder;

        private FirestoreDb(string folder)
        {
            _folder = folder;
        }

        public static Task<FirestoreDb> CreateAsync(string projectId)
        {
            var credentials = Environment.GetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS")
                ?? throw new InvalidOperationException("GOOGLE_APPLICATION_CREDENTIALS is not set");
            var folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(credentials))!, "firestore", projectId);
            return Task.FromResult(new FirestoreDb(folder));
        }

        public CollectionReference Collection(string path) => new CollectionReference(Path.Combine(_folder, path));
    }

    public sealed class CollectionReference
    {
        private readonly string _folder;

        internal CollectionReference(string folder)
        {
            _folder = folder;
        }

        public DocumentReference Document(string path) => new DocumentReference(Path.Combine(_folder, path + ".json"));
    }

    public sealed class DocumentReference
    {
        private readonly string _file;

        internal DocumentReference(string file)
        {
            _file = file;
        }

        /// <summary>
        /// Reports the document at once, then again each time its file is written or removed,
        /// checking once a second until the listener is stopped.
        /// </summary>
        public FirestoreChangeListener Listen(Action<DocumentSnapshot> callback)
        {
            var stop = new CancellationTokenSource();
            var listening = Task.Run(async () =>
            {
                DateTime? reported = DateTime.MinValue;
                while (!stop.IsCancellationRequested)
                {
                    DateTime? written = File.Exists(_file) ? File.GetLastWriteTimeUtc(_file) : null;
                    if (written != reported && TryRead(out var fields))
                    {
                        reported = written;
                        callback(new DocumentSnapshot(fields));
                    }
                    try { await Task.Delay(1000, stop.Token); }
                    catch (OperationCanceledException) { }
                }
            });
            return new FirestoreChangeListener(stop, listening);
        }

        /// <summary>
        /// A missing file reads as no document; one still being written is read again on the next
        /// pass.
        /// </summary>
        private bool TryRead(out JsonElement? fields)
        {
            fields = null;
            try
            {
                if (File.Exists(_file)) fields = JsonDocument.Parse(File.ReadAllText(_file)).RootElement;
                return true;
            }
            catch (Exception ex) when (ex is IOException or JsonException) { return false; }
        }

        /// <summary>
        /// Sets the given fields in the stored document, and fails when there is no such document.
        /// </summary>
        public async Task UpdateAsync(IDictionary<string, object> updates)
        {
            var document = JsonNode.Parse(await File.ReadAllTextAsync(_file))!.AsObject();
            foreach (var update in updates) document[update.Key] = JsonSerializer.SerializeToNode(update.Value);
            await File.WriteAllTextAsync(_file, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public sealed class DocumentSnapshot
    {
        private readonly JsonElement? _fields;

        internal DocumentSnapshot(JsonElement? fields)
        {
            _fields = fields;
        }

        public bool Exists => _fields.HasValue;

        public bool TryGetValue<T>(string path, out T value)
        {
            value = default!;
            if (_fields is not { } fields || !fields.TryGetProperty(path, out var field)) return false;
            value = field.Deserialize<T>()!;
            return true;
        }
    }

    public sealed class FirestoreChangeListener
    {
        private readonly CancellationTokenSource _stop;
        private readonly Task _listening;

        internal FirestoreChangeListener(CancellationTokenSource stop, Task listening)
        {
            _stop = stop;
            _listening = listening;
        }

        public Task StopAsync()
        {
            _stop.Cancel();
            return _listening;
        }
    }
}
