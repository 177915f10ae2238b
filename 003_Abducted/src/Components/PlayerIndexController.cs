namespace Abducted
{
    /// <summary>
    /// Names for AbductedGame.PlayerController values that pause and campaign menus compare with.
    /// </summary>
    static class PlayerIndexController
    {
        /// <summary>The keyboard player, who points with the mouse.</summary>
        public const AbductedGame.PlayerController Mouse = AbductedGame.PlayerController.KeyBoard;
    }
}
