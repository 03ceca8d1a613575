namespace WoTFileReader.GameData;

/// <summary>
/// A vehicle definition read from the client's item definitions. <c>TypeCompDescr</c> is its numeric id,
/// <c>(id &lt;&lt; 8) + (nation index &lt;&lt; 4) + 1</c>.
/// </summary>
public record VehicleDefinition(
    string Tag,
    string Nation,
    int Tier,
    string VehicleClass,
    string Name,
    string ShortName,
    int? TypeCompDescr = null);
