using System.Buffers;
using WoTFileReader.Chunks;
using WoTFileReader.Localization;
using WoTFileReader.Replay;
using WoTFileReader.Repos;
using WoTFileReader.Storage;

namespace WoTFileReader.ReplayData
{
    /// <summary>
    /// Liest Replays und schreibt sie in die Datenbank.
    /// </summary>
    public class ExtractReplayData
    {
        private readonly ReadChunks readChunks = new ReadChunks();
        private readonly ReplayFiles replayFiles = new ReplayFiles();

        //große Batches schreiben
        private const int BatchSize = 500;

        public const string FailedFilesVersionKey = "failed_files_version";
        private const int ProgressInterval = 25;

        /// <summary>
        /// Datei-Modus: genau diese Dateien importieren; entfernt wird hier nichts.
        /// </summary>
        public Task<ImportSummary> ImportFilesAsync(
            IEnumerable<FileInfo> candidates,
            bool storeRaw,
            ReplayDatabase db,
            IProgress<ImportProgress>? progress = null,
            CancellationToken ct = default,
            bool retryFailed = false)
            => importFilesAsync(candidates, storeRaw, db, progress, ct, retryFailed, null);

        /// <summary>
        /// Ordner-Modus: jeden vorhandenen Ordner lesen. Was die Datenbank kennt, beim Durchsuchen
        /// aber nicht gefunden wurde und nicht mehr existiert, wird entfernt.
        /// </summary>
        public async Task<ImportSummary> ImportAsync(
            IEnumerable<string> folders,
            bool recursive,
            bool storeRaw,
            ReplayDatabase db,
            IProgress<ImportProgress>? progress = null,
            CancellationToken ct = default,
            bool retryFailed = false)
        {
            // Vor dem Suchen: die Ordner muessen existieren, sonst wuerde ein nicht gefundener
            // Ordner dazu fuehren, dass alle dort bekannten Dateien als entfernt gelten.
            var present = folders.Where(Directory.Exists)
                .Select(Path.GetFullPath)
                .Distinct(ReplayFiles.PathComparer)
                .ToList();

            var listed = new HashSet<string>(ReplayFiles.PathComparer);

            // Der Bestand vor dem Import: was der Import danach noch aendert - Zugaenge,
            // behobene Lesefehler - geraet sonst faelschlich in die Auslaufliste.
            IReadOnlyCollection<string> knownBefore = Array.Empty<string>();
            var summary = await importFilesAsync(
                present.SelectMany(folder => replayFiles.GetReplayFiles(folder, recursive)
                    .Select(file =>
                    {
                        // The candidates are consumed lazily inside importFilesAsync's loop, so
                        // this set is only complete after that loop has enumerated every folder.
                        // MissingFiles relies on it being read afterwards.
                        listed.Add(file.FullName);
                        return file;
                    })),
                storeRaw, db, progress, ct, retryFailed,
                known => knownBefore = known);

            // On cancellation nothing is removed, so an interrupted run cannot drop entries.
            ct.ThrowIfCancellationRequested();
            // Dass eine Datei wirklich nicht mehr existiert, prueft MissingFiles (isGone).
            summary.Removed = db.RemoveFiles(MissingFiles(knownBefore, present, recursive, listed));

            // Versionsmarke: nach einem Programmwechsel werden fehlgeschlagene Dateien erneut gelesen.
            if (db.GetMeta(FailedFilesVersionKey) != ErrorLog.AppVersion)
                db.SetMeta(FailedFilesVersionKey, ErrorLog.AppVersion);
            return summary;
        }

        /// <summary>Die bekannten Dateien, die beim Durchsuchen nicht gefunden wurden, nicht mehr existieren
        /// und unter einem gelesenen Ordner liegen.</summary>
        internal static List<string> MissingFiles(
            IEnumerable<string> known,
            IReadOnlyList<string> folders,
            bool recursive,
            IReadOnlySet<string> listed)
        {
            // The trailing separator keeps "C:\Replays" from matching files under "C:\Replays2".
            var roots = folders
                .Select(f => Path.TrimEndingDirectorySeparator(f) + Path.DirectorySeparatorChar)
                .ToList();

            // Without recursion, only files directly in a root count. A separator after the root
            // prefix means a subfolder, so "C:\R\sub\a" is excluded for root "C:\R\".
            bool underRoot(string path) => roots.Any(root =>
                path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && (recursive
                    || path.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], root.Length) < 0));

            // Nur was bekannt ist, aber nicht gefunden wurde, wird im Dateisystem geprueft.
            // Ein unklares GetAttributes (Netz offline, Zugriff verweigert) laesst den
            // Eintrag stehen: entfernt wird nur bei eindeutigem FileNotFound bzw.
            // DirectoryNotFound.
            return known.Where(path => !listed.Contains(path) && underRoot(path) && isGone(path))
                .ToList();
        }

        /// <summary>
        /// Returns true only when the path provably does not exist. Any other failure keeps the
        /// database entry.
        /// </summary>
        private static bool isGone(string path)
        {
            try
            {
                File.GetAttributes(path);
                return false;
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            {
                return false; // unklar (Netz, Rechte): Eintrag bleibt
            }
        }

        private async Task<ImportSummary> importFilesAsync(
            IEnumerable<FileInfo> candidates,
            bool storeRaw,
            ReplayDatabase db,
            IProgress<ImportProgress>? progress,
            CancellationToken ct,
            bool retryFailed,
            Action<IReadOnlyCollection<string>>? onKnownFiles)
        {
            var summary = new ImportSummary();
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var known = db.LoadKnownFiles();
            // Der Bestand vor dem Import - erst danach kommen Zugaenge und behobene Lesefehler hinzu.
            onKnownFiles?.Invoke(known.Keys);
            // A stored version marker that differs from the running program forces a retry of
            // every known failed file. Only folder mode updates the marker, so file-mode imports
            // keep retrying until a folder import has run.
            retryFailed |= db.GetMeta(FailedFilesVersionKey) != ErrorLog.AppVersion;
            var candidatesNames = new HashSet<string>(ReplayFiles.PathComparer);
            var files = new List<FileInfo>();
            var failedBefore = new HashSet<string>(ReplayFiles.PathComparer);

            // Unveraenderte Dateien werden uebersprungen, fehlgeschlagene nur bei retryFailed
            // erneut gelesen.
            foreach (var file in candidates)
            {
                ct.ThrowIfCancellationRequested();
                // The same file reached through several overlapping folders is counted and read
                // once.
                if (!candidatesNames.Add(file.FullName))
                {
                    continue; // dieselbe Datei aus mehreren angegebenen Ordnern
                }
                summary.Found++;

                if (known.TryGetValue(file.FullName, out var was))
                {
                    // A file counts as unchanged when both its size and its UTC write ticks match.
                    // A stored tick of 0 never matches, so such a file is always re-read.
                    if (was.Size == file.Length && was.ModifiedTicks == file.LastWriteTimeUtc.Ticks
                        && !(was.Errored && retryFailed))
                    {
                        summary.Skipped++;
                        summary.KnownFailed += was.Errored ? 1 : 0;
                        continue;
                    }

                    if (was.Errored)
                    {
                        // The file failed before, so a renewed failure is not counted as
                        // NewlyFailed. The set is only read once the parallel loop starts.
                        failedBefore.Add(file.FullName);
                    }
                }
                files.Add(file);
            }

            // Called from parallel readers, so the counters are read with Volatile while other
            // threads increment them with Interlocked.
            void progressReport() => progress?.Report(new ImportProgress(
                summary.Found,
                summary.Skipped,
                files.Count,
                Volatile.Read(ref summary.Ok) + Volatile.Read(ref summary.Incomplete) + Volatile.Read(ref summary.Failed),
                Volatile.Read(ref summary.Failed)));

            progressReport();

            // Strang A (lesend, parallel) und Strang B (schreibend, akkumuliert)
            // verkoppeln sich ueber diesen begrenzten Kanal.
            // Das Limit haelt den Speicher unabhaengig von der Replay-Zahl begrenzt.
            var channel = System.Threading.Channels.Channel.CreateBounded<ParsedReplay>(
                new System.Threading.Channels.BoundedChannelOptions(capacity: 1000)
                {
                    SingleReader = true,
                    FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
                });

            // This is the single consumer of the channel. It reads without a token, so everything
            // already parsed is still written after a cancellation. Rows go out in batches of
            // BatchSize, and a final partial batch is flushed at the end.
            var writer = Task.Run(async () =>
            {
                try
                {
                    var batch = new List<ParsedReplay>(BatchSize);
                    await foreach (var parsed in channel.Reader.ReadAllAsync(CancellationToken.None))
                    {
                        batch.Add(parsed);
                        if (batch.Count >= BatchSize)
                        {
                            db.WriteBatch(batch);
                            batch.Clear();
                        }
                    }
                    if (batch.Count > 0)
                    {
                        db.WriteBatch(batch);
                    }
                }
                catch (Exception ex)
                {
                    // Ohne das liefe der Kanal nach einem Schreibfehler voll und alle
                    // Leser blieben haengen; so bricht ihr WriteAsync ab.
                    channel.Writer.TryComplete(ex);
                    // Rethrown so that awaiting the writer task surfaces the write error.
                    throw;
                }
            });

            // Streampuffer werden ueber alle Leser hinweg wiederverwendet.
            var streamBuffers = ArrayPool<byte>.Create(512 * 1024 * 1024, Environment.ProcessorCount);
            int processedCount = 0;

            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount,
                CancellationToken = ct
            };

            bool readersDone = false;
            try
            {
                // Parsing runs synchronously on each worker. Only the channel write awaits.
                await Parallel.ForEachAsync(files, options, async (file, token) =>
                {
                    var parsed = parseFile(file, storeRaw, streamBuffers);

                    switch (parsed.Status)
                    {
                        case ReadStatus.Ok: Interlocked.Increment(ref summary.Ok); break;
                        case ReadStatus.Incomplete: Interlocked.Increment(ref summary.Incomplete); break;
                        default:
                            Interlocked.Increment(ref summary.Failed);
                            if (!failedBefore.Contains(file.FullName))
                            {
                                Interlocked.Increment(ref summary.NewlyFailed);
                            }
                            summary.Errors.Enqueue($"{file.FullName}: {parsed.Error}");
                            break;
                    }

                    // Fortschritt nur alle ProgressInterval Dateien melden.
                    if (Interlocked.Increment(ref processedCount) % ProgressInterval == 0)
                    {
                        progressReport();
                    }

                     // This blocks while 1000 items are queued. The token frees a blocked reader
                     // on cancellation, and a closed channel throws ChannelClosedException.
                     await channel.Writer.WriteAsync(parsed, token);
                });
                readersDone = true;
            }
            catch (System.Threading.Channels.ChannelClosedException)
            {
                // Der Writer ist ausgefallen und hat den Kanal geschlossen. Nicht hier
                // weiterwerfen: das Warten auf den Writer unten liefert dessen Fehler.
                readersDone = true;
            }
            finally
            {
                // Always completed, so the writer's loop ends. After a writer failure the channel
                // is already completed, and this call does nothing.
                channel.Writer.TryComplete();
                // The readers stopped by exception or cancellation. The writer still flushes what
                // it received, its recoverable error is only logged, and the readers' exception
                // continues after the finally.
                if (!readersDone)
                {
                    // Bei Abbruch oder Lesefehler den Writer noch abschliessen lassen; sein
                    // eigener Fehler wird nur protokolliert, die urspruengliche Ausnahme laeuft weiter.
                    try { await writer; }
                    catch (Exception writeEx) when (ErrorLog.IsRecoverable(writeEx))
                    {
                        ErrorLog.Write("Import: Schreiben nach Abbruch", writeEx);
                    }
                }
            }

            // On the normal and the channel-closed path, this rethrows any writer error.
            await writer;

            progressReport();
            summary.Elapsed = sw.Elapsed;
            return summary;
        }

        /// <summary>Ein einzelnes Replay lesen, ohne es in die Datenbank zu schreiben.</summary>
        public ParsedReplay ParseFile(FileInfo file, bool storeRaw) => parseFile(file, storeRaw, null);

        /// <summary>Streampuffer aus dem Import-Pool oder, bei null, selbst angelegt.</summary>
        private ParsedReplay parseFile(FileInfo file, bool storeRaw, ArrayPool<byte>? streamBuffers)
        {
            using var content = readChunks.ReadChunkContent(file.FullName);

            if (content.Status == ReadStatus.Error)
                return result(file, ReadStatus.Error, content.Error, readAgain: content.CouldNotRead);

            try
            {
                var overview = System.Text.Json.JsonSerializer.Deserialize(content.FirstChunk,
                    ReplayJsonContext.Default.ReplayOverview);
                if (overview == null)
                    return result(file, ReadStatus.Error, Tr.L("Block 1 ist leer"));

                // Kein Ergebnis, aber kein Fehler: Gefecht nie abgeschlossen. battle und
                // rawResultJson bleiben null, die Heatmap trotzdem - sie beschreibt die
                // Fahrt, nicht das Ergebnis.
                if (content.Status == ReadStatus.Incomplete)
                    return result(file, ReadStatus.Incomplete, null, overview, heat: readHeat(file, content.File, streamBuffers));

                var battle = parseBattleResult(content.SecondChunk);

                // Die aktiven Missionen stehen im ersten Block beim eigenen Fahrzeug.
                var ownVehicle = overview.Vehicles?.Values.FirstOrDefault(v => v.name == overview.PlayerName);

                // Assigned only when both battle and Recorder are non-null.
                battle?.Recorder?.ActiveMissions = ownVehicle?.personalMissionIDs ?? [];

                // An unreadable result block gives status Error with a null Error text. Overview
                // and heatmap are still kept.
                return result(file,
                    battle != null ? ReadStatus.Ok : ReadStatus.Error,
                    null, overview, battle,
                    storeRaw ? System.Text.Encoding.UTF8.GetString(content.SecondChunk) : null,
                    readHeat(file, content.File, streamBuffers));
            }
            catch (System.Text.Json.JsonException ex)
            {
                return result(file, ReadStatus.Error, Tr.L("JSON-Fehler: {0}", ex.Message));
            }
            catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
            {
                ErrorLog.Write($"Replay lesen: {file.FullName}", ex); // nur dieses Replay ueberspringen
                return result(file, ReadStatus.Error, Tr.L("Unerwarteter Aufbau: {0}", ErrorLog.Describe(ex)));
            }
        }

        /// <summary>
        /// Eine fehlende Heatmap macht das Replay nicht ungueltig: Uebersicht und Ergebnis
        /// bleiben. Abgeschnittene oder ungueltige Daten (EOF, falsches Format) gelten still
        /// als fehlende Heatmap, alles andere wird zusaetzlich protokolliert.
        /// </summary>
        private static ReplayHeat? readHeat(FileInfo file, byte[]? bytes, ArrayPool<byte>? streamBuffers)
        {
            try
            {
                using var stream = ReplayStream.FromOwnedBytes(bytes, streamBuffers);
                return ReplayHeatReader.Read(ReplayMovementReader.Read(stream, null, ReplayParts.Heat));
            }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException) // fehlende oder fehlerhafte Heatmap
            {
                return null;
            }
            catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
            {
                ErrorLog.Write($"Heatmap-Daten lesen: {file.FullName}", ex); // nur die Heatmap fehlt
                return null;
            }
        }

        /// <summary>
        /// Block 2 ist eine Liste [BattleResult, Fahrzeuge, ...]; gelesen werden die ersten
        /// beiden Eintraege.
        /// </summary>
        internal static BattleResult? parseBattleResult(ReadOnlySpan<byte> json)
        {
            var reader = new System.Text.Json.Utf8JsonReader(json);
            // Block 2 must start with an array whose first element is an object. Otherwise there
            // is no result and the replay gets status Error.
            if (!reader.Read() || reader.TokenType != System.Text.Json.JsonTokenType.StartArray
                || !reader.Read() || reader.TokenType != System.Text.Json.JsonTokenType.StartObject)
            {
                return null;
            }

            // Deserializing from the reader leaves it on the object's EndObject token. The next
            // Read therefore moves to the second list entry.
            var result = System.Text.Json.JsonSerializer.Deserialize(ref reader, ReplayJsonContext.Default.BattleResult);
            if (result == null)
            {
                return null;
            }

            // Der zweite Eintrag: die Fahrzeuge nach dem Gefecht.
            if (reader.Read() && reader.TokenType == System.Text.Json.JsonTokenType.StartObject)
            {
                result.PostBattleVehicles = System.Text.Json.JsonSerializer.Deserialize(
                    ref reader, ReplayJsonContext.Default.DictionaryStringVehicleData);
            }

            // Every object-valued entry of personal except "avatar" is one vehicle's stats for the
            // recorder.
            var playerDetail = result.personal?
                .Where(p => p.Key != "avatar")
                .Select(p => p.Value)
                .Where(p => p.ValueKind == System.Text.Json.JsonValueKind.Object)
                .ToList() ?? [];

            if (playerDetail.Count > 0)
            {
                // Mehrere Eintraege werden nur zusammengefasst, wenn ein Spieler im
                // Gefecht mehrere Fahrzeuge hatte.
                bool isMultiTank = playerDetail.Count > 1
                    && result.vehicles?.Values.Any(v => v.Count > 1) == true;

                var relevant = isMultiTank
                    ? playerDetail
                    : playerDetail.Take(1).ToList();

                var parts = relevant
                    .Select(RecorderStats.FromJson)
                    .OrderBy(t => t.TankIndex)
                    .ToList();

                // parts has at least one element here, because playerDetail.Count > 0.
                result.Recorder = isMultiTank ? RecorderStats.Combine(parts) : parts[0];

                // personal is non-null here, because playerDetail can only be non-empty when it
                // is.
                if (result.personal.TryGetValue("avatar", out var avatar)
                    && avatar.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    result.Recorder.ReadAvatar(avatar);
                }

                // Achievement IDs from all relevant entries are merged without duplicates. Entries
                // that are not numbers are ignored.
                result.RecorderAchievements = relevant
                    .Where(e => e.TryGetProperty("achievements", out var a)
                        && a.ValueKind == System.Text.Json.JsonValueKind.Array)
                    .SelectMany(e => e.GetProperty("achievements").EnumerateArray())
                    .Where(a => a.ValueKind == System.Text.Json.JsonValueKind.Number)
                    .Select(a => a.GetInt32())
                    .Distinct().ToList();
            }

            return result;
        }

        private static ParsedReplay result(
            FileInfo file,
            ReadStatus status,
            string? error,
            ReplayOverview? overview = null,
            BattleResult? battle = null,
            string? rawJson = null,
            ReplayHeat? heat = null,
            bool readAgain = false) => new()
            {
                Path = file.FullName,
                Size = file.Length,

                // Ohne Zeitstempel wird die Datei beim naechsten Import erneut gelesen.
                ModifiedTicks = readAgain ? 0 : file.LastWriteTimeUtc.Ticks,
                Status = status,
                Error = error,
                Overview = overview,
                Battle = battle,
                Heat = heat,
                RawResultJson = rawJson
            };
    }

    /// <summary>
    /// Zaehlt, wie oft jede Karte vorkommt.
    /// </summary>
    public class MapCount {
        
        private Dictionary<string, int> mapNameCount = new Dictionary<string, int>();

        public void AddMap(string name){
            if( mapNameCount.ContainsKey(name)){
                mapNameCount[name]++;
            } else {
                mapNameCount.Add(name,1);
            }
        }
        /// <summary>
        /// This is the number of distinct maps, not the total of games counted.
        /// </summary>
        public int Count {
            get{
                return mapNameCount.Count;
            }}

         public void PrintMaps(){
            foreach( KeyValuePair<string,int> map in mapNameCount) {
                Console.WriteLine($"{map.Key} - {map.Value}");
            }
        }
        public List<KeyValuePair<string,int>> toList() {
            // absteigend nach Anzahl sortiert
            var mapNames = mapNameCount.ToList();
            // Sorts by count, highest first. Subtracting is enough here because counts are
            // positive.
            mapNames.Sort((c,p)=>p.Value-c.Value);
            return mapNames;
        }
    }

    public sealed class LenientInt32Converter : System.Text.Json.Serialization.JsonConverter<int> {
        public override int Read(
            ref System.Text.Json.Utf8JsonReader reader,
            Type typeToConvert,
            System.Text.Json.JsonSerializerOptions options) {
            switch (reader.TokenType) {
                case System.Text.Json.JsonTokenType.Number:
                    // Ganzzahl direkt lesen; groessere Werte oder Kommazahlen werden
                    // gerundet und auf den int-Bereich begrenzt.
                    if (reader.TryGetInt32(out int i)) return i;
                    {
                        double d = reader.GetDouble();
                        return d >= int.MaxValue ? int.MaxValue
                            : d <= int.MinValue ? int.MinValue : (Int32)Math.Round(d);
                    }
                case System.Text.Json.JsonTokenType.True: return 1;
                case System.Text.Json.JsonTokenType.False:
                case System.Text.Json.JsonTokenType.Null: return 0;
                case System.Text.Json.JsonTokenType.String: {
                    string s = reader.GetString();
                    if (bool.TryParse(s, out bool b))
                        return b ? 1 : 0; // "true"/"false" als 1/0
                    // The invariant culture reads "1.5" as 1.5. Float style allows no thousands
                    // separator, so "1,5" counts as no number and gives 0.
                    if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double sd))
                        return 0; // keine Zahl
                    return (Int32)Math.Round(sd);
                }
                // Skip moves the reader past the whole object or array, as a converter must leave
                // it on the value's last token.
                default: reader.Skip(); return 0;  // Objekte oder Arrays = 0
            }
        }

        /// <summary>
        /// Always written back as a plain JSON number.
        /// </summary>
        public override void Write(
            System.Text.Json.Utf8JsonWriter writer,
            int value,
            System.Text.Json.JsonSerializerOptions options)
            => writer.WriteNumberValue(value);
    }

    /// <summary>Ergebnis des Lesens einer Datei.</summary>
    public class ParsedReplay
    {
        public required string Path { get; init; }
        public long Size { get; init; }
        /// <summary>
        /// A value of 0 marks a file that could not be read, so the next import reads it again.
        /// </summary>
        public long ModifiedTicks { get; init; }
        public ReadStatus Status { get; init; }
        public string? Error { get; init; }
        public ReplayOverview? Overview { get; init; }
        public BattleResult? Battle { get; init; }
        public ReplayHeat? Heat { get; init; }

        /// <summary>
        /// Block 2 unveraendert als JSON-String; nur gesetzt, wenn storeRaw verlangt ist.
        /// </summary>
        public string? RawResultJson { get; init; }
    }

    public class PlayerVehicleData {
        public string? playerVehicle { get; set; }
        public Dictionary<String, VehicleData>? vehicles { get; set; }
    }
}
