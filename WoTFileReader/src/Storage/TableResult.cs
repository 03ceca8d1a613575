using System.Collections.Generic;

namespace WoTFileReader.Storage;

/// A small headers+rows container handed back by the query helpers.
public record TableResult(string[] Headers, List<string[]> Rows);
