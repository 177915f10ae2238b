/*
 * Runs an in-game shop: the player scrolls a vertical strip of item images, watches the item's
 * price and their own money on rolling digit counters, and buys items or upgrades. Update handles
 * input. Confirm either closes the purchase popup or, when CheckWeaponStatus reports the item as
 * buyable and BuyItem succeeds, deducts the price and opens the popup. Up and down change
 * weaponSelect. Draw then eases every strip toward its target with moveTo and writes weaponIndex
 * back, so Update's navigation reads the scroll position left by the last Draw. The layout tables
 * switch between a wide frame and a narrow frame according to the split-screen mode.
 */
#region Using Statements
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
#endregion

namespace Abducted
{
    class UpgradeScreen : BaseScreen
    {
        const int MAXWEAPONS = 11;
        

        #region Fields

        /// <summary>
        /// background1 and background2 are the narrow frame for controller and keyboard players,
        /// background3 and background4 the wide frame; background holds whichever one Draw picked
        /// this frame.
        /// </summary>
        Texture2D background1;
        Texture2D background2;
        Texture2D background;
        Texture2D background3;
        Texture2D background4;
        Texture2D popup;
        Texture2D weapons;
        Texture2D numbers;
        Texture2D letters;
        Texture2D buyUpgrade;
        Texture2D popupWeapons;

        /// <summary>
        /// Per-digit state for the six-digit price and money counters: the offsets are the current
        /// pixel rows into the numbers strip and the selects are the target digits. The offsets
        /// persist between frames, so the digits roll instead of jumping.
        /// </summary>
        int[] priceOffset = new int[6];
        int[] priceSelect = new int[6];
        int[] moneyOffset = new int[6];
        int[] moneySelect = new int[6];

        /// <summary>
        /// showPopup requests the purchase popup, popupScale animates its size between 0 and 1, and
        /// popupSelect is the row of popupWeapons that it shows.
        /// </summary>
        bool showPopup = false;
        int popupSelect = 0;
        float popupScale = 0;        

        SoundEffect cash;
        SoundEffect gears;
        SoundEffect coin;

        /// <summary>
        /// weaponOffset is the current source Y into the weapons strip and weaponSelect is the
        /// target row. weaponIndex is that offset measured in rows, so it is fractional while the
        /// strip scrolls.
        /// </summary>
        int weaponOffset;
        int weaponSelect;
        float weaponIndex;
        /// <summary>
        /// The same scroll state for the buy/upgrade label strip, whose target row is the status
        /// code from CheckWeaponStatus.
        /// </summary>
        int buyUpgradeOffset;
        int buyUpgradeSelect;

        /// <summary>
        /// Layout tables in unscaled frame pixels: boxes are {x, y, width, height}, the counter box
        /// is {digit width, digit height}, and the price and money tables hold six x,y pairs, one
        /// per digit. The v tables go with the narrow frame, the h tables with the wide one.
        /// </summary>
        int[] weaponBoxv = new int[] { 48, 40, 511, 117 };
        int[] buyUpgradeBoxv = new int[] { 438, 393, 126, 49 };
        int[] counterBoxv = new int[] { 33, 30 };
        int[] priceBoxv = new int[] { 42, 419, 76, 419, 112, 419, 148, 419, 186, 419, 222, 419 };
        int[] moneyBoxv = new int[] { 42, 503, 76, 503, 112, 503, 148, 503, 186, 503, 222, 503 };

        int[] weaponBoxh = new int[] { 49, 75, 511, 117 };
        int[] buyUpgradeBoxh = new int[] { 1119, 78, 126, 49 };
        int[] counterBoxh = new int[] { 33, 30 };
        int[] priceBoxh = new int[] { 724, 102, 758, 102, 794, 102, 830, 102, 868, 102, 904, 102 };
        int[] moneyBoxh = new int[] { 724, 187, 758, 187, 794, 187, 830, 187, 868, 187, 904, 187 };

        /// <summary>
        /// The active tables, which Draw reassigns at the start of every frame from the v or h set.
        /// </summary>
        int[] weaponBox;
        int[] buyUpgradeBox;
        int[] priceBox;
        int[] moneyBox;
        int[] counterBox = new int[] { 33, 30 };
        /// <summary>
        /// Popup layout {x, y, width, height}; the height is also the row pitch of the popupWeapons
        /// strip.
        /// </summary>
        int[] popupBox = new int[] { 45, 39, 514, 156 };

        /// <summary>
        /// Price per shop row, indexed by weaponSelect; its twelve entries cover rows 0 to 11.
        /// </summary>
        int[] purchase_cost = new int[] { 300, 800, 50, 200, 100, 50,500,500, 1000, 500, 700, 1500 };
        int[] messageBox = new int[] { 46, 125, 512, 32 };
        /// <summary>
        /// Fractional pixels of scroll movement carried from one Draw call to the next.
        /// </summary>
        float MoveAmount = 0;

        string[] purchase_messages = new string[] {"Purchase Handgun", 
            "Purchase Eradicator",
            "Purchase Blaster",
            "Purchase Crossbow",
            "Purchase Eradicator/Blaster Cartridge",
            "Purchase Crossbow Bolt",
            "Purchase Grenade",
            "Purchase Health Pack"};

        string[] upgrade_messages = new string[] {"Upgrade Handgun to increase damage",
            "Upgrade Eradicator to increase damage",
            "Upgrade Blaster to increase damage",
            "Upgrade Crossbow bolt to increase damage",
            "",
            "",
            "",
            "",
            "Upgrade Ammo Storage - Carry eight cartridges",
            "Upgrade Health"};
        #endregion

        #region Initialization

        /// <summary>
        /// Constructor.
        /// </summary>
        public UpgradeScreen()
        {
        }


        /// <summary>
        /// Load graphics content
        /// </summary>
        public void LoadContent(GraphicsDevice graphics, ContentManager content)
        {
            background1 = content.Load<Texture2D>("graphics/upgradeframe");
            background2 = content.Load<Texture2D>("graphics/upgradeframekey");
            background3 = content.Load<Texture2D>("graphics/upgradeframelong");
            background4 = content.Load<Texture2D>("graphics/upgradeframelongkey");
            weapons = content.Load<Texture2D>("graphics/weaponframe");
            numbers = content.Load<Texture2D>("graphics/numbers");
            letters = content.Load<Texture2D>("graphics/letters");
            buyUpgrade = content.Load<Texture2D>("graphics/buyupgrade");
            popup = content.Load<Texture2D>("graphics/popupframe");
            popupWeapons = content.Load<Texture2D>("graphics/popupweapons");
            cash = content.Load<SoundEffect>("sounds/cashregister");
            gears = content.Load<SoundEffect>("sounds/gears");
            coin = content.Load<SoundEffect>("sounds/coin_insert");
        }
        #endregion

        #region Public Methods
        public void Reset()
        {

        }
        
        public void Start(GameMgr gameMgr)
        {
            gameMgr.QueueSoundEffect(coin);
        }
        
        /// <summary>
        /// Returns only 0 (can buy) or 1 (nothing to buy), leaving money to Update's price check.
        /// Health counts as full when the player is already at maximum or, in arena mode, when
        /// MaxArenaHealth has run down to zero.
        /// </summary>
        int CheckHealth(GameMgr gameMgr, PlayerModel player)
        {
            if (GameSettings.ArenaMode)
            {
                if (player.HasMaxHealth || player.MaxArenaHealth <= 0)
                    return 1;
                else
                    return 0;
            }
            else
            {
                if (player.HasMaxHealth)
                    return 1;
                else
                    return 0;
            }
        }
        
        /// <summary>
        /// Checks Status of weapon
        /// 0 - Not Purchased, has enough money
        /// 1 - Already Purchased
        /// 2 - Not available
        /// 3 - Not enough money
        /// </summary>
        int CheckWeaponStatus(GameMgr gameMgr, int index, int currentLevel, PlayerModel player)
        {
            // Precomputed result for an item that is available but not yet owned; for example,
            // with 250 money, row 1 (cost 800) yields 3.
            int moneyStatus = (player.Money < purchase_cost[index]) ? 3 : 0;
            switch(index)
            {
                case 0:
                    if (player.CheckWeapon(WeaponBase.WeaponType.ShotGun) != -1)
                        return 1;
                    else
                        return moneyStatus;
                case 1:
                    // A currentLevel of 0 makes rows 1, 3, 6, 7, 8, 10 and 11 report 2 (not
                    // available).
                    if (currentLevel != 0)
                    {
                        if (player.CheckWeapon(WeaponBase.WeaponType.Crossbow) != -1)
                            return 1;
                        else
                            return moneyStatus;
                    }
                    else
                        return 2;
                case 2:
                    if (player.HasMaxAmmo(WeaponBase.WeaponType.Rifle))
                        return 1;
                    else
                        return moneyStatus;
                case 3:
                    if (currentLevel != 0)
                    {
                        if (player.HasMaxAmmo(WeaponBase.WeaponType.Crossbow))
                            return 1;
                        else
                            return moneyStatus;
                    }
                    else
                        return 2;
                case 4:
                    if (player.HasMaxGrenades)
                        return 1;
                    else
                        return moneyStatus;
                case 5:
                    return CheckHealth(gameMgr, player);
                case 6:
                    if (currentLevel != 0)
                    {
                        // Inside this branch currentLevel is nonzero, so a negative level reports
                        // the row as already bought.
                        if (currentLevel <= 0 || player.HasMaxAmmoUpgrades(WeaponAmmo.AmmoTypes.Cartridge))
                            return 1;
                        else
                            return moneyStatus;
                    }
                    else
                        return 2;
                case 7:
                    if (currentLevel != 0)
                    {
                        if (currentLevel <= 0 || player.HasMaxAmmoUpgrades(WeaponAmmo.AmmoTypes.Bolt))
                            return 1;
                        else
                            return moneyStatus;
                    }
                    else
                        return 2;
                case 8:
                    if (currentLevel != 0)
                    {
                        if (currentLevel <= 0 || player.HasMaxHealthUpgrades)
                            return 1;
                        else
                            return moneyStatus;
                    }
                    else
                        return 2;
                case 9:
                    // The upgrade rows treat a CheckWeapon result of at least 1 as already
                    // upgraded, while the purchase rows compare the result with -1 to test
                    // ownership.
                    if (player.CheckWeapon(WeaponBase.WeaponType.Pistol) >= 1)
                        return 1;
                    else
                        return moneyStatus;
                case 10:
                    if (currentLevel != 0)
                    {
                        if (player.CheckWeapon(WeaponBase.WeaponType.Rifle) >= 1)
                            return 1;
                        else
                            return moneyStatus;
                    }
                    else
                        return 2;
                case 11:
                    if (currentLevel != 0)
                    {
                        // An upgrade for a weapon the player doesn't own yet is reported as not
                        // available rather than as affordable.
                        if (player.CheckWeapon(WeaponBase.WeaponType.ShotGun) != -1)
                        {
                            if (player.CheckWeapon(WeaponBase.WeaponType.ShotGun) >= 1)
                                return 1;
                            else
                                return moneyStatus;
                        }
                        else
                            return 2;
                    }
                    else
                        return 2;
                // Any row beyond 11 is reported as not available.
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Applies the effect of the selected row to the player and returns whether it took place.
        /// Update deducts money only on true, so each false return leaves the money untouched.
        /// PurchaseItem is called here for every row, before any case can return false.
        /// </summary>
        bool BuyItem(int weaponSelect, PlayerModel player)
        {
            player.PurchaseItem();
            switch (weaponSelect)
            {
                case 0:
                    player.PurchaseItem();
                    player.AddWeapon(WeaponBase.WeaponType.ShotGun);
                    break;
                case 1:
                    player.PurchaseItem();
                    player.AddWeapon(WeaponBase.WeaponType.Crossbow);
                    break;
                case 2:
                    if (player.HasMaxAmmo(WeaponBase.WeaponType.Rifle) == true)
                        return false;
                    player.PurchaseItem();
                    player.AddAmmo(WeaponBase.WeaponType.Rifle, 1,false);
                    break;
                case 3:
                    if (player.HasMaxAmmo(WeaponBase.WeaponType.Crossbow) == true)
                        return false;
                    // Crossbow bolts are added four at a time, whereas rifle ammo and grenades are
                    // added one at a time.
                    player.AddAmmo(WeaponBase.WeaponType.Crossbow, 4, false);
                    break;
                case 4:
                    if (player.HasMaxGrenades == true)
                        return false;
                    player.AddGrenades(1,false);
                    player.PurchaseItem();
                    break;
                case 5:
                    // The refusal needs both full health and a positive MaxArenaHealth, so once
                    // the arena counter reaches zero a full-health purchase still goes through.
                    if (player.HasMaxHealth == true && player.MaxArenaHealth >0)
                        return false;
                    // Each health purchase restores 25 and uses up one unit of MaxArenaHealth.
                    player.AddHealth(25,false);
                    player.PurchaseItem();
                    player.MaxArenaHealth--;
                    break;
                case 6:
                    if (player.HasMaxAmmoUpgrades(WeaponAmmo.AmmoTypes.Cartridge)) 
                    {
                        return false;
                    }
                    player.PurchaseItem();
                    player.UpgradeAmmo(WeaponAmmo.AmmoTypes.Cartridge);
                    break;
                case 7:
                    if (player.HasMaxAmmoUpgrades(WeaponAmmo.AmmoTypes.Bolt))
                    {
                        return false;
                    }
                    // The bolt storage upgrade also requires owning the crossbow, which
                    // CheckWeapon reports as a negative value when the weapon is absent.
                    if (player.CheckWeapon(WeaponBase.WeaponType.Crossbow) < 0)
                    {
                        return false;
                    }
                    player.PurchaseItem();
                    player.UpgradeAmmo(WeaponAmmo.AmmoTypes.Bolt);
                    break;
                case 8:
                    if (player.HasMaxHealthUpgrades)
                        return false;
                    player.UpgradeHealth();
                    break;
                case 9:
                    player.UpgradeWeapon(WeaponBase.WeaponType.Pistol);
                    player.PurchaseItem();
                    break;
                case 10:
                    player.UpgradeWeapon(WeaponBase.WeaponType.Rifle);
                    player.PurchaseItem();
                    break;
                case 11:
                    player.UpgradeWeapon(WeaponBase.WeaponType.ShotGun);
                    player.PurchaseItem();
                    break;
                case 12:
                    if (player.HasMaxAmmoUpgrades(WeaponAmmo.AmmoTypes.Bolt))
                    {
                        return false;
                    }
                    player.UpgradeAmmo(WeaponAmmo.AmmoTypes.Bolt);
                    break;
            }
            return true;
        }

        /// <summary>
        /// GamePad and JoyStick players use button controls; every other controller type falls
        /// through to the keyboard branch.
        /// </summary>
        bool UseGamePad(int index)
        {
            if (AbductedGame.playerInfo[index].playerController == AbductedGame.PlayerController.GamePad || AbductedGame.playerInfo[index].playerController == AbductedGame.PlayerController.JoyStick)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Steps start toward end by at most step and snaps to end once it is closer than one step.
        /// For example, moveTo(100, 234, 50) returns 150 and moveTo(220, 234, 50) returns 234. With
        /// a step of 0, start stays unchanged unless it already equals end.
        /// </summary>
        int moveTo(int start, int end, int step)
        {
            if (start < end)
            {
                if (end - start < step)
                    start = end;
                else
                    start += step;
            }
            else
            {
                if (start - end < step)
                    start = end;
                else
                    start -= step;
            }
            return start;
        }

        /// <summary>
        /// Returns Upgrade to stay in the shop, or Run after the exit input. Confirm handling comes
        /// first, then navigation, which relies on the weaponIndex computed by the previous Draw.
        /// </summary>
        public AbductedGame.GameStates Update(GameMgr gameMgr, TimeSpan ElapsedGameTime, MenuBase MenuBase, int currentLevel, PlayerModel player, int playerIndex)
        {

            if (UseGamePad(playerIndex))
            {
                if (Input.Controller.CheckButtonToggle2(Buttons.A, playerIndex, AbductedGame.playerInfo[playerIndex].playerController))
                {
                    // While the popup is visible, confirm only dismisses it, so a second press is
                    // needed to buy again.
                    if (showPopup)
                    {
                        showPopup = false;
                    }
                    else
                    {
                        // The row must report status 0 and the price must still be covered by
                        // Money; BuyItem runs last, so its effects happen only after both checks
                        // pass.
                        bool checkPurchased = (CheckWeaponStatus(gameMgr, weaponSelect, currentLevel, player) == 0) ? true : false;
                        int price = purchase_cost[weaponSelect];
                        if (checkPurchased && price <= player.Money && BuyItem(weaponSelect, player))
                        {
                            gameMgr.QueueSoundEffect(cash);
                            player.Money -= price;
                            showPopup = true;
                            // Resetting popupScale makes the popup grow from nothing, and
                            // popupSelect chooses which item image it shows.
                            popupScale = 0f;
                            popupSelect = weaponSelect;
                        }
                    }
                }
            }
            else //Keyboard Controls
            {
                // The keyboard path repeats the controller logic, using Enter as the confirm
                // input.
                if (Input.Controller.CheckKeyToggle2(Keys.Enter))
                {
                    if (showPopup)
                    {
                        showPopup = false;
                    }
                    else
                    {
                        bool checkPurchased = (CheckWeaponStatus(gameMgr, weaponSelect, currentLevel, player) == 0) ? true : false;
                        int price = purchase_cost[weaponSelect];
                        if (checkPurchased && price <= player.Money && BuyItem(weaponSelect, player))
                        {
                            gameMgr.QueueSoundEffect(cash);
                            player.Money -= price;
                            showPopup = true;
                            popupScale = 0f;
                            popupSelect = weaponSelect;
                        }
                    }
                }
            }

            // Keyboard players get 0 here, so only the key toggles move their selection; for
            // controller players, -1 means down and 1 means up.
            int thumbStickVert = UseGamePad(playerIndex) ? Input.Controller.GetVertThumbStick(AbductedGame.playerInfo[playerIndex].playerIndex, AbductedGame.playerInfo[playerIndex].playerController, (float)ElapsedGameTime.TotalSeconds) : 0;


            // Down is allowed while the strip sits at or above row 10, which lets weaponSelect
            // reach 11, the last priced row. Mid-scroll, the index is truncated: at 3.5 the target
            // becomes 4.
            if (weaponIndex <= 10)
            {
                if ((!UseGamePad(playerIndex) && Input.Controller.CheckKeyToggle2(Keys.Down)) ||
                    (UseGamePad(playerIndex) && Input.Controller.CheckButtonToggle2(Buttons.B, playerIndex, AbductedGame.playerInfo[playerIndex].playerController))
                    || thumbStickVert == -1)
                {
                    weaponSelect = (int)weaponIndex + 1;
                    gears.Play();
                }
            }

            if (weaponIndex >= 1)
            {
                if ((!UseGamePad(playerIndex) && Input.Controller.CheckKeyToggle2(Keys.Up)) ||
                    (UseGamePad(playerIndex) && (Input.Controller.CheckButtonToggle2(Buttons.X, playerIndex, AbductedGame.playerInfo[playerIndex].playerController) || thumbStickVert == 1)))
                {
                    // When the strip rests on a row (fraction under 0.1) the target is the row
                    // above; mid-scroll, the target is the row being passed. For example, 4.0
                    // gives 3 and 3.5 also gives 3.
                    if ((weaponIndex - Math.Floor(weaponIndex)) < 0.1f)
                        weaponSelect = (int)weaponIndex - 1; //This is for the shift of images
                    else
                        weaponSelect = (int)weaponIndex;
                    gears.Play();
                }
            }

            // Exit clears the popup flag and the game manager's upgrade state before it returns to
            // Run.
            if ((!UseGamePad(playerIndex) && Input.Controller.CheckKeyToggle2(Keys.Escape)) ||
                UseGamePad(playerIndex) && Input.Controller.CheckButtonToggle2(Buttons.Start, playerIndex, AbductedGame.playerInfo[playerIndex].playerController))
            {
                showPopup = false;
                gameMgr.ClearUpgrade();
                return AbductedGame.GameStates.Run;
            }
            return AbductedGame.GameStates.Upgrade;

        }
        #endregion

        #region Update and Draw

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        public void Draw(GameTime gameTime, GraphicsDevice graphics, SpriteBatch spriteBatch, MenuBase MenuBase, float transition, float fontScale, int currentLevel, GameMgr gameMgr, PlayerModel player, int playerIndex)
        {
            // Converts elapsed time into a whole-pixel scroll step at 120 pixels per second and
            // keeps the remainder. At 60 fps each frame moves 2 pixels; at 90 fps it adds 1.33 per
            // frame, giving steps of 1, 1, 2.
            float delta = (float)gameTime.ElapsedGameTime.TotalSeconds;
            MoveAmount += (delta * 120);
            int Move = (int)MoveAmount;
            MoveAmount -= Move;
            
            Color color = Color.White;


            float imagescale;
            // In a split game with ScreenSelect 1 the wide 1280x576 frame is used, otherwise the
            // 784x576 one. The scale fits the frame into the title-safe area and is capped at 1; a
            // 1152x648 safe area gives min(1.125, 0.9) = 0.9.
            if (GameSettings.PlayerCount > 0 && GameSettings.ScreenSelect == 1)
            {
                background = (AbductedGame.playerInfo[playerIndex].playerController == AbductedGame.PlayerController.KeyBoard) ?
                    background4 : background3;
                weaponBox = weaponBoxh;
                buyUpgradeBox = buyUpgradeBoxh;
                priceBox = priceBoxh;
                moneyBox = moneyBoxh;
                imagescale = Math.Min((GameSettings.TitleSafeArea.Height / 576.0f), (GameSettings.TitleSafeArea.Width / 1280.0f));
                if (imagescale > 1)
                    imagescale = 1;
            }
            else
            {
                background = (AbductedGame.playerInfo[playerIndex].playerController == AbductedGame.PlayerController.KeyBoard) ? background2 :
                    background1;
                weaponBox = weaponBoxv;
                buyUpgradeBox = buyUpgradeBoxv;
                priceBox = priceBoxv;
                moneyBox = moneyBoxv;
                imagescale = Math.Min((GameSettings.TitleSafeArea.Height / 576.0f), (GameSettings.TitleSafeArea.Width / 784.0f));
                if (imagescale > 1)
                    imagescale = 1;
            }
            float imageSizeEdgeHeight = imagescale * background.Height;
            float imageSizeEdgeWidth = imagescale * background.Width;

            Rectangle baseDestRect = new Rectangle();

            // A single player is centred. With ScreenSelect 1, player 0 is centred at a quarter of
            // the screen height and the other player at three quarters. Otherwise player 0 is
            // aligned to the safe area's left edge and the other player to its right edge.
            if (GameSettings.PlayerCount == 0)
            {
                baseDestRect = new Rectangle((int)((GameSettings.ScreenRect.Width - imageSizeEdgeWidth) / 2),
                (int)((GameSettings.ScreenRect.Height - imageSizeEdgeHeight) / 2),
                (int)imageSizeEdgeWidth,
                (int)imageSizeEdgeHeight);
            }
            else
            {
                if (GameSettings.PlayerCount > 0 && GameSettings.ScreenSelect == 1)
                {
                    if (playerIndex == 0)
                        baseDestRect = new Rectangle((int)((GameSettings.ScreenRect.Width - imageSizeEdgeWidth) / 2),
                        (int)(GameSettings.ScreenRect.Height / (4) - imageSizeEdgeHeight / 2),
                        (int)imageSizeEdgeWidth,
                        (int)imageSizeEdgeHeight);
                    else
                        baseDestRect = new Rectangle((int)((GameSettings.ScreenRect.Width - imageSizeEdgeWidth) / 2),
                    (int)(GameSettings.ScreenRect.Height*3 / 4 - imageSizeEdgeHeight / 2),
                    (int)imageSizeEdgeWidth,
                    (int)imageSizeEdgeHeight);
                }
                else
                {
                    if (playerIndex == 0)
                        baseDestRect = new Rectangle((int)(GameSettings.TitleSafeArea.X),
                        (int)((GameSettings.ScreenRect.Height - imageSizeEdgeHeight) / 2),
                        (int)imageSizeEdgeWidth,
                        (int)imageSizeEdgeHeight);
                    else
                        baseDestRect = new Rectangle((int)(GameSettings.TitleSafeArea.X + GameSettings.TitleSafeArea.Width - (int)imageSizeEdgeWidth),
                    (int)((GameSettings.ScreenRect.Height - imageSizeEdgeHeight) / 2),
                    (int)imageSizeEdgeWidth,
                    (int)imageSizeEdgeHeight);
                }
            }
            spriteBatch.Draw(background, baseDestRect, color);

            // The source offset moves in unscaled texture pixels toward the selected row. With
            // 117-pixel rows, an offset of 292 gives weaponIndex 292 / 117 ≈ 2.50.
            weaponOffset = moveTo(weaponOffset, weaponSelect * weaponBox[3], Move);
            weaponIndex = (float)weaponOffset/weaponBox[3];
          
            Rectangle weaponSourceRect = new Rectangle(0, weaponOffset, weaponBox[2], weaponBox[3]);
            // Layout coordinates are scaled first and then shifted by the frame's position, so
            // every element follows the frame's placement and size.
            Rectangle weaponDestRect = new Rectangle((int)(weaponBox[0] * imagescale), (int)(weaponBox[1] * imagescale), (int)(weaponBox[2] * imagescale), (int)(weaponBox[3] * imagescale));
            weaponDestRect.X += baseDestRect.X;
            weaponDestRect.Y += baseDestRect.Y;
            spriteBatch.Draw(weapons, weaponDestRect, weaponSourceRect, color);

            // The label strip's row is the status code 0 to 3, so the buy/upgrade image changes as
            // soon as the selection or the player's state changes.
            buyUpgradeSelect = CheckWeaponStatus(gameMgr, weaponSelect, currentLevel, player);
            buyUpgradeOffset = moveTo(buyUpgradeOffset, buyUpgradeSelect * buyUpgradeBox[3], Move);
            Rectangle upgradeSourceRect = new Rectangle(0, buyUpgradeOffset, buyUpgradeBox[2], buyUpgradeBox[3]);
            Rectangle upgradeDestRect = new Rectangle((int)(buyUpgradeBox[0] * imagescale), (int)(buyUpgradeBox[1] * imagescale), (int)(buyUpgradeBox[2] * imagescale), (int)(buyUpgradeBox[3] * imagescale));
            upgradeDestRect.X += baseDestRect.X;
            upgradeDestRect.Y += baseDestRect.Y;
            spriteBatch.Draw(buyUpgrade, upgradeDestRect, upgradeSourceRect, color);  

            for (int i = 0; i < 6; i++)
            {
                int number = purchase_cost[weaponSelect];
                // Takes digit i counting from the hundred-thousands place. For a price of 1500, i
                // = 2 gives 1500/1000 = 1 and i = 3 gives 15 % 10 = 5, so the counter reads
                // 001500. Larger values show only their lowest six digits.
                int digit = number / (int)Math.Pow(10, 5 - i);
                priceSelect[i] = digit % 10;
                // Digits roll at twice the item strip's speed, across 30-pixel rows of the numbers
                // texture.
                priceOffset[i] = moveTo(priceOffset[i], priceSelect[i] * counterBox[1], Move * 2);
                Rectangle numberSourceRect = new Rectangle(0, priceOffset[i], counterBox[0], counterBox[1]);
                Rectangle numberDestRect = new Rectangle((int)(priceBox[i * 2] * imagescale), (int)(priceBox[i * 2 + 1] * imagescale), (int)(counterBox[0] * imagescale), (int)(counterBox[1] * imagescale));
                numberDestRect.X += baseDestRect.X;
                numberDestRect.Y += baseDestRect.Y;
                spriteBatch.Draw(numbers, numberDestRect, numberSourceRect, color);
            }
            for (int i = 0; i < 6; i++)
            {
                // Money is re-read every frame, so after a purchase the counter rolls down to the
                // new balance.
                int number = player.Money;
                int digit = number / (int)Math.Pow(10, 5 - i);
                moneySelect[i] = digit % 10;
                moneyOffset[i] = moveTo(moneyOffset[i], moneySelect[i] * counterBox[1], Move * 2);
                Rectangle numberSourceRect = new Rectangle(0, moneyOffset[i], counterBox[0], counterBox[1]);
                Rectangle numberDestRect = new Rectangle((int)(moneyBox[i * 2] * imagescale), (int)(moneyBox[i * 2 + 1] * imagescale), (int)(counterBox[0] * imagescale), (int)(counterBox[1] * imagescale));
                numberDestRect.X += baseDestRect.X;
                numberDestRect.Y += baseDestRect.Y;
                spriteBatch.Draw(numbers, numberDestRect, numberSourceRect, color); 
            }

            // The popup is drawn at 75% of the frame's scale, and it is centred on the whole
            // screen rather than on the player's frame.
            imagescale *= 0.75f;

            imageSizeEdgeHeight = imagescale * popup.Height;
            imageSizeEdgeWidth = imagescale * popup.Width;

            // The popup keeps drawing after showPopup is cleared until popupScale shrinks back to
            // 0. It grows or shrinks at 10 per second, so a full open or close takes about 0.1
            // seconds.
            if (showPopup || popupScale > 0)
            {
                if (showPopup)
                {
                    popupScale += delta * 10;
                    if (popupScale > 1) popupScale = 1;
                }
                else
                {
                    popupScale -= delta * 10;
                    if (popupScale < 0) popupScale = 0;
                }

                imageSizeEdgeWidth *= popupScale;
                imageSizeEdgeHeight *= popupScale;

                baseDestRect = new Rectangle((int)((GameSettings.ScreenRect.Width - imageSizeEdgeWidth) / 2),
                (int)((GameSettings.ScreenRect.Height - imageSizeEdgeHeight) / 2),
                (int)imageSizeEdgeWidth,
                (int)imageSizeEdgeHeight);
                spriteBatch.Draw(popup, baseDestRect, color);

                // The selected item's image comes from the popupWeapons strip, one 156-pixel row
                // per shop row, and its inset is scaled by both the popup scale and the animation
                // factor.
                Rectangle source = new Rectangle(0, popupSelect * popupBox[3], popupBox[2], popupBox[3]);
                Rectangle destination = new Rectangle((int)(baseDestRect.X + popupBox[0] * imagescale * popupScale), baseDestRect.Y + (int)(popupBox[1] * imagescale * popupScale),
                    (int)(popupBox[2] * imagescale * popupScale), (int)(popupBox[3] * imagescale * popupScale));

                spriteBatch.Draw(popupWeapons, destination, source, color);
            }
        }


        #endregion
    }

}
