namespace Abducted
{
    /// <summary>
    /// Ids of the entities whose state a check point keeps; the values are EntityTypes'.
    /// </summary>
    static class GameEventCommand
    {
        public static class EntityType
        {
            public const int LogicAutoSave = EntityTypes.AutoSaveEntity;
            public const int ScriptedSequence = EntityTypes.ScriptedSequence;
            public const int ItemPickup = EntityTypes.GamePickup;
        }
    }
}
