/*
 * Enumerations for the parts and crew a critical hit can affect, and the three states a device can
 * be in.
 */
namespace WoTFileReader.Replay;
public enum CritPart
{
    Engine,
    AmmoBay,
    FuelTank,
    Radio,
    TurretRotator,
    SurveyingDevice,
    Commander,
    Driver,
    Radioman,
    Gunner,
    Loader,
}
public enum DeviceCondition
{
    Intact,
    Damaged,
    Destroyed,
}
