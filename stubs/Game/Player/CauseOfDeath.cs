// Stands in for the game's CauseOfDeath enum: why a player died (PlayerControllerB.causeOfDeath).
public enum CauseOfDeath
{
    Unknown = 0,
    Blast = 3,
    Crushing = 8
}
