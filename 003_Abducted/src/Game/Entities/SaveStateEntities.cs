namespace Abducted
{
    /// <summary>
    /// Ids of level entities that keep state in saves; the values are EntityTypes'.
    /// </summary>
    enum SaveStateEntities
    {
        LogicAutoSave = EntityTypes.AutoSaveEntity,
        GameText = EntityTypes.GameText,
        SquadTimer = EntityTypes.SquadTimer
    }
}
