/*
 * Decides how scene objects appear on the minimap and draws their icons. MiniMapIconPolicy answers
 * yes-or-no and kind questions from upper-cased names and tokens, partly by reusing
 * InteractableIconArt.SymbolFor. SymbolFor maps a name to one symbol label, Render turns that
 * label into a 64×64 pixel array through the private Canvas, and CacheKey tells callers when two
 * keys can share one rendered icon. MinimapScanCandidates gathers interactables, pressure plates
 * and ping providers from the loaded scene into three reusable lists, each sorted by a comparer
 * the caller supplies.
 */
using RoR2;
using System;
using System.Collections.Generic;

public static class MiniMapIconPolicy
{
    /// <summary>
    /// Null names count as empty, and matching ignores case; for example
    /// "ExplosivePotDestructibleBody" contains EXPLOSIVE and POT, so it is hidden, while a name
    /// with only BARREL is not.
    /// </summary>
    public static bool HideDestructible(string name) { string n = (name ?? "").ToUpperInvariant(); return n.Contains("EXPLOSIVE") && (n.Contains("POT") || n.Contains("BARREL")) || n.Contains("SULFURPODBODY"); }
    /// <summary>
    /// False when the object has a body that is not a repair point, or when kind is one of the six
    /// character kinds listed; a body-less "Chest" returns true, and a bodied repair point of any
    /// other kind also returns true.
    /// </summary>
    public static bool ShouldMatchPing(string kind, bool hasBody, bool isRepairPoint) { return !(hasBody && !isRepairPoint) && kind != "Player" && kind != "Minion" && kind != "Neutral" && kind != "EnemyMonster" && kind != "EnemyLunar" && kind != "EnemyVoid"; }
    /// <summary>
    /// The | binds tighter than &amp;&amp;, so either flag is enough, but the name must still hold
    /// BROKEN plus DRONE or TURRET, and the token must hold DRONE or TURRET.
    /// </summary>
    public static bool IsRepairDrone(string name, string token, bool hasSummon, bool hasRepair) { string n = (name ?? "").ToUpperInvariant(), t = (token ?? "").ToUpperInvariant(); return hasSummon|hasRepair && n.Contains("BROKEN") && (n.Contains("DRONE") || n.Contains("TURRET")) && (t.Contains("DRONE") || t.Contains("TURRET")); }
    /// <summary>
    /// An existing icon is replaced when the station flag is set, when it has no texture path, or
    /// when its path names texMysteryIcon in any letter case.
    /// </summary>
    public static bool ShouldReplaceExisting(string path, bool missingStation) { return missingStation || string.IsNullOrEmpty(path) || path.IndexOf("texMysteryIcon", StringComparison.OrdinalIgnoreCase) >= 0; }
    /// <summary>
    /// Name and token are joined with a bar so that a match in either one can reach SymbolFor in a
    /// single call.
    /// </summary>
    public static bool IsDroneStation(string name, string token) { string s = InteractableIconArt.SymbolFor(name + "|" + token); return s == "DroneCombine" || s == "DroneUpgrade"; }
    /// <summary>
    /// Checks run in order, so a string holding both SHRINE and CHEST becomes Teleporter; anything
    /// matching none of the words ends as Utility.
    /// </summary>
    public static MiniMapLibrary.InteractableKind FallbackKind(string token, string name) { string n = (token + " " + name).ToUpperInvariant(); if (n.Contains("SHRINE") || n.Contains("HALCYON")) return MiniMapLibrary.InteractableKind.Teleporter; if (n.Contains("CHEST") || n.Contains("LOCKBOX")) return MiniMapLibrary.InteractableKind.Chest; if (n.Contains("DRONE")) return MiniMapLibrary.InteractableKind.Special; return MiniMapLibrary.InteractableKind.Utility; }
}

public static class InteractableIconArt
{
    /// <summary>
    /// Underscores are dropped and case is ignored before matching, and the first matching test
    /// wins, so specific patterns sit above general ones: "DroneShop" gives DroneVendor rather than
    /// Shop, "LunarChest" gives LunarPod rather than Chest, and "Chest2" gives LargeChest.
    /// </summary>
    public static string SymbolFor(string value)
    {
        string n = (value ?? "").Replace("_", "").ToUpperInvariant();
        if (n.Contains("PRESSUREPLATE")) return "PressurePlate";
        if (n.Contains("DRONE") && (n.Contains("SCRAP") || n.Contains("RECYCL"))) return "DroneScrap";
        if (n.Contains("DRONE") && n.Contains("COMBIN")) return "DroneCombine";
        if (n.Contains("DRONE") && n.Contains("UPGRAD")) return "DroneUpgrade";
        if (n.Contains("DRONE") && (n.Contains("VENDOR") || n.Contains("SHOP"))) return "DroneVendor";
        if (n.Contains("DRONE")) return "Drone";
        if (n.Contains("SCRAPP")) return "Scrapper";
        if (n.Contains("DUPLICATOR") || n.Contains("PRINTER")) return "Printer";
        if (n.Contains("HOLLOW")) return "HollowChest";
        if (n.Contains("TIMEDCHEST") || n.Contains("TIMECHEST")) return "TimedChest";
        if (n.Contains("VOIDCHEST") || n.Contains("VOIDCRADLE") || n.Contains("VOIDLOCKBOX")) return "VoidChest";
        if (n.Contains("LUNARCHEST") || n.Contains("LUNARPOD")) return "LunarPod";
        if (n.Contains("GOLDCHEST") || n.Contains("LEGENDARYCHEST")) return "LegendaryChest";
        if (n.Contains("STEALTH")) return "StealthChest";
        if (n.Contains("CHEST2") || n.Contains("LARGECHEST")) return "LargeChest";
        if (n.Contains("ROULETTE") || n.Contains("OPTIONCHEST")) return "ChoiceChest";
        if (n.Contains("EQUIPMENTBARREL")) return "EquipmentBarrel";
        if (n.Contains("CHEST") || n.Contains("LOCKBOX")) return "Chest";
        if (n.Contains("TRIPLESHOP") || n.Contains("MULTISHOP")) return "MultiShop";
        if (n.Contains("TERMINAL") || n.Contains("SHOP")) return "Shop";
        if (n.Contains("BARREL")) return "Barrel";
        if (n.Contains("NEWT") || n.Contains("LUNARSTATUE")) return "Newt";
        if (n.Contains("HALCYON")) return "Halcyon";
        // Names holding SHRINE that match none of the sub-words return the plain "Shrine" label.
        if (n.Contains("SHRINE"))
        {
            if (n.Contains("BLOOD")) return "Blood"; if (n.Contains("CHANCE")) return "Chance"; if (n.Contains("COMBAT")) return "Combat"; if (n.Contains("HEAL")) return "Healing"; if (n.Contains("BOSS")) return "Mountain"; if (n.Contains("RESTACK") || n.Contains("ORDER")) return "Order"; if (n.Contains("CLEANSE")) return "Cleanse"; if (n.Contains("REBIRTH")) return "Rebirth"; if (n.Contains("DREAD")) return "Dread"; if (n.Contains("DEATH")) return "Death"; if (n.Contains("CURSE")) return "Curse"; if (n.Contains("CATASTROPHE")) return "Catastrophe"; if (n.Contains("COLOSSUS")) return "Colossus"; return "Shrine";
        }
        // These are plain substring tests, so any name that contains FAN or WAKE anywhere matches
        // them.
        if (n.Contains("TELEPORTER")) return "Teleporter"; if (n.Contains("PORTAL")) return "Portal"; if (n.Contains("FAN")) return "Fan"; if (n.Contains("GEODE")) return "Geode"; if (n.Contains("ZIPRAIL")) return "Rail"; if (n.Contains("WAKE")) return "Wake"; if (n.Contains("GONG")) return "Gong"; if (n.Contains("PEDESTAL") || n.Contains("PILLAR")) return "Pedestal";
        return "Unknown";
    }

    /// <summary>
    /// Every recognised key shares its symbol's cache entry, while each unknown key gets its own
    /// entry, because Render draws a pattern for unknown keys that depends on the whole key.
    /// </summary>
    public static string CacheKey(string key) { string s = SymbolFor(key); return s == "Unknown" ? "Unknown|" + key : s; }

    /// <summary>
    /// Returns 4096 ints in row-major order (index y*64+x). Symbols that have no branch of their
    /// own, such as the plain "Shrine" label, fall through to the final diamond-and-circle shape.
    /// </summary>
    public static int[] Render(string key)
    {
        Canvas c = new Canvas(); string s = SymbolFor(key);
        if (s == "PressurePlate") { c.Line(8, 39, 23, 29, 3); c.Line(23, 29, 55, 34, 3); c.Line(55, 34, 42, 45, 3); c.Line(42, 45, 8, 39, 3); c.Line(8, 39, 8, 45, 3); c.Line(8, 45, 42, 51, 3); c.Line(42, 51, 55, 40, 3); c.Line(55, 40, 55, 34, 3); c.Line(32, 5, 32, 24, 4); c.Line(23, 16, 32, 25, 4); c.Line(32, 25, 41, 16, 4); }
        else if (s.StartsWith("Drone")) { c.Rect(23, 22, 41, 38); c.Line(8, 25, 23, 30, 3); c.Line(41, 30, 56, 25, 3); c.Line(9, 18, 9, 33, 3); c.Line(55, 18, 55, 33, 3); c.Line(26, 43, 38, 43, 3); if (s == "DroneScrap") { c.Line(21, 15, 44, 45, 5); c.Line(44, 15, 21, 45, 5); c.Rect(22, 48, 42, 51); } else if (s == "DroneCombine") { c.Line(32, 5, 32, 20, 3); c.Line(25, 12, 39, 12, 3); } else if (s == "DroneUpgrade") { c.Line(32, 5, 32, 20, 3); c.Line(23, 13, 32, 4, 3); c.Line(32, 4, 41, 13, 3); } else if (s == "DroneVendor") { c.Rect(25, 6, 39, 16); c.Line(32, 3, 32, 19, 3); } }
        else if (s == "Scrapper") { c.Line(18, 39, 32, 12, 3); c.Line(32, 12, 48, 39, 3); c.Line(48, 39, 18, 39, 3); c.Line(15, 32, 18, 39, 3); c.Line(18, 39, 27, 41, 3); }
        else if (s == "Printer") { c.Rect(12, 9, 51, 24); c.Line(25, 25, 32, 33, 3); c.Line(39, 25, 32, 33, 3); c.Rect(23, 36, 41, 47); }
        else if (s == "HollowChest") { c.Rect(13, 29, 51, 47); c.Rect(26, 18, 38, 29); c.Line(28, 14, 32, 5, 3); c.Line(32, 5, 37, 14, 3); c.Line(28, 14, 37, 14, 3); }
        else if (s == "TimedChest") { c.Rect(10, 28, 54, 48); c.Circle(32, 17, 12); c.Line(32, 9, 32, 17, 3); c.Line(32, 17, 39, 20, 3); }
        else if (s == "VoidChest") { c.Diamond(32, 27, 22); c.Line(18, 16, 45, 40, 3); c.Line(45, 16, 18, 40, 3); }
        else if (s == "LunarPod") { c.Circle(32, 27, 21); c.Line(37, 7, 24, 17, 3); c.Line(24, 17, 24, 37, 3); c.Line(24, 37, 37, 47, 3); }
        else if (s == "LegendaryChest") { c.Rect(9, 18, 55, 46); c.Star(32, 23, 15); }
        else if (s == "StealthChest") { c.Line(10, 16, 24, 16, 3); c.Line(40, 16, 54, 16, 3); c.Line(10, 16, 10, 43, 3); c.Line(54, 16, 54, 43, 3); c.Line(10, 43, 54, 43, 3); c.Line(20, 35, 44, 22, 3); }
        else if (s == "LargeChest") { c.Rect(8, 14, 55, 45); c.Rect(17, 6, 47, 14); c.Line(9, 27, 55, 27, 3); c.Rect(28, 23, 36, 33); }
        else if (s == "ChoiceChest") { c.Rect(6, 21, 22, 43); c.Rect(24, 11, 40, 43); c.Rect(42, 21, 58, 43); }
        else if (s == "Chest") { c.Rect(12, 16, 52, 44); c.Line(13, 26, 51, 26, 3); c.Rect(28, 22, 36, 32); }
        else if (s == "EquipmentBarrel") { c.Rect(20, 8, 44, 47); c.Line(21, 19, 43, 19, 3); c.Line(37, 23, 28, 32, 3); c.Line(28, 32, 37, 32, 3); c.Line(37, 32, 28, 43, 3); }
        else if (s == "Barrel") { c.Circle(32, 27, 20); c.Line(31, 12, 31, 43, 3); c.Line(23, 19, 40, 19, 3); c.Line(23, 34, 40, 34, 3); }
        else if (s == "MultiShop") { c.Rect(5, 16, 20, 44); c.Rect(24, 16, 39, 44); c.Rect(43, 16, 58, 44); }
        else if (s == "Shop") { c.Rect(12, 13, 52, 44); c.Line(12, 23, 52, 23, 3); c.Rect(22, 27, 42, 40); }
        else if (s == "Blood") { c.Line(32, 6, 16, 29, 3); c.Line(32, 6, 48, 29, 3); c.Circle(32, 32, 16); }
        else if (s == "Chance") { c.Rect(13, 10, 51, 47); c.Dot(23, 20); c.Dot(41, 20); c.Dot(32, 29); c.Dot(23, 38); c.Dot(41, 38); }
        else if (s == "Combat") { c.Line(13, 9, 51, 46, 3); c.Line(51, 9, 13, 46, 3); c.Line(9, 34, 26, 48, 3); c.Line(39, 48, 55, 33, 3); }
        else if (s == "Healing") { c.Line(32, 10, 12, 35, 3); c.Line(12, 35, 52, 35, 3); c.Line(52, 35, 32, 10, 3); c.Line(32, 35, 32, 48, 3); }
        else if (s == "Mountain") { c.Line(7, 45, 27, 11, 3); c.Line(27, 11, 48, 45, 3); c.Line(7, 45, 57, 45, 3); c.Line(37, 27, 46, 17, 3); c.Line(46, 17, 57, 45, 3); }
        else if (s == "Order") { c.Circle(32, 27, 19); c.Line(45, 10, 47, 22, 3); c.Line(47, 22, 35, 18, 3); }
        else if (s == "Cleanse") { c.Line(14, 32, 34, 10, 3); c.Line(34, 10, 52, 26, 3); c.Line(52, 26, 33, 47, 3); c.Line(33, 47, 14, 32, 3); c.Line(23, 23, 42, 40, 3); }
        else if (s == "Rebirth") { c.Circle(32, 17, 11); c.Line(32, 28, 32, 49, 3); c.Line(18, 35, 46, 35, 3); }
        else if (s == "Dread") { c.Line(7, 28, 32, 12, 3); c.Line(32, 12, 57, 28, 3); c.Line(57, 28, 32, 44, 3); c.Line(32, 44, 7, 28, 3); c.Circle(32, 28, 9); }
        else if (s == "Death") { c.Circle(32, 23, 18); c.Dot(24, 23); c.Dot(40, 23); c.Rect(24, 36, 40, 46); c.Line(32, 36, 32, 46, 3); }
        else if (s == "Curse") { c.Circle(25, 20, 13); c.Circle(39, 35, 13); c.Line(23, 22, 41, 34, 3); }
        else if (s == "Catastrophe") { c.Line(18, 8, 35, 8, 3); c.Line(35, 8, 25, 24, 3); c.Line(25, 24, 46, 24, 3); c.Line(46, 24, 20, 48, 3); }
        else if (s == "Halcyon" || s == "Geode") { c.Diamond(32, 27, 22); c.Line(32, 5, 32, 49, 3); if (s == "Geode") c.Circle(32, 27, 9); }
        else if (s == "Colossus") { c.Rect(13, 27, 51, 47); c.Line(16, 27, 16, 12, 3); c.Line(48, 27, 48, 12, 3); c.Line(16, 12, 48, 12, 3); }
        else if (s == "Newt") { c.Circle(32, 31, 12); c.Line(20, 25, 9, 9, 3); c.Line(9, 9, 9, 28, 3); c.Line(44, 25, 55, 9, 3); c.Line(55, 9, 55, 28, 3); }
        else if (s == "Teleporter") { c.Line(8, 46, 56, 46, 3); c.Line(13, 45, 23, 12, 3); c.Line(23, 12, 41, 12, 3); c.Line(41, 12, 51, 45, 3); c.Circle(32, 31, 11); }
        else if (s == "Portal") { c.Circle(32, 27, 21); c.Circle(32, 27, 12); }
        else if (s == "Fan") { c.Circle(32, 27, 21); c.Line(32, 27, 32, 7, 3); c.Line(32, 27, 14, 38, 3); c.Line(32, 27, 50, 38, 3); }
        else if (s == "Rail") { c.Line(18, 7, 18, 48, 3); c.Line(46, 7, 46, 48, 3); for (int y = 12; y < 49; y += 10) c.Line(18, y, 46, y, 3); }
        else if (s == "Wake") { c.Line(8, 39, 56, 39, 3); c.Line(16, 39, 21, 48, 3); c.Line(21, 48, 47, 48, 3); c.Line(47, 48, 56, 39, 3); c.Line(32, 36, 32, 8, 3); c.Line(32, 8, 48, 29, 3); c.Line(48, 29, 32, 29, 3); }
        else if (s == "Gong") { c.Circle(32, 23, 17); c.Line(9, 48, 55, 48, 3); c.Line(14, 38, 14, 48, 3); c.Line(50, 38, 50, 48, 3); }
        else if (s == "Pedestal") { c.Rect(18, 20, 46, 47); c.Line(11, 20, 53, 20, 3); c.Circle(32, 10, 7); }
        else { c.Diamond(32, 27, 22); c.Circle(32, 27, 8); }
        // Adds spokes to the fallback shape so that different unknown keys tend to look different;
        // the same key always draws the same spokes.
        if (s == "Unknown")
        {
            byte[] h;
            using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create()) h = hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key ?? ""));
            // Bit i of the first hash byte decides spoke i at i×45°, each 17 pixels long from
            // (32,27); for example i=0 ends at (49,27) and i=2 ends at (32,44), because the cosine
            // term truncates to 0.
            for (int i = 0; i < 8; i++) if ((h[i / 8] & (1 << i % 8)) != 0) { double a = i * Math.PI / 4; c.Line(32, 27, 32 + (int)(Math.Cos(a) * 17), 27 + (int)(Math.Sin(a) * 17), 2); }
        }
        return c.Finish();
    }

    /// <summary>
    /// Collects drawn pixels in a boolean mask and converts them to pixel values only in Finish, so
    /// shapes can overlap freely.
    /// </summary>
    private class Canvas
    {
        readonly bool[] mask = new bool[64 * 64];
        /// <summary>
        /// Points outside 0–63 are dropped silently, so shapes near the edge are clipped instead of
        /// throwing.
        /// </summary>
        public void Point(int x, int y) { if (x >= 0 && x < 64 && y >= 0 && y < 64) mask[y * 64 + x] = true; }
        /// <summary>
        /// Steps along the longer axis, with integer division that truncates; Line(8,25,23,30) has
        /// 15 steps, and at i=3 it reaches (11,26). Each point stamps a square brush from -width/2
        /// to width/2, so widths 2 and 3 both stamp 3×3, and widths 4 and 5 both stamp 5×5.
        /// </summary>
        public void Line(int x, int y, int xx, int yy, int width = 3) { int steps = Math.Max(Math.Abs(xx - x), Math.Abs(yy - y)); for (int i = 0; i <= steps; i++) { int cx = steps == 0 ? x : x + (xx - x) * i / steps, cy = steps == 0 ? y : y + (yy - y) * i / steps; for (int a = -width / 2; a <= width / 2; a++) for (int b = -width / 2; b <= width / 2; b++) Point(cx + a, cy + b); } }
        public void Rect(int x, int y, int xx, int yy) { Line(x, y, xx, y); Line(xx, y, xx, yy); Line(xx, yy, x, yy); Line(x, yy, x, y); }
        /// <summary>
        /// Stamps one zero-length line per degree, 360 in all, which gives a 3-pixel-thick ring;
        /// the offsets are truncated to int.
        /// </summary>
        public void Circle(int x, int y, int r) { for (int a = 0; a < 360; a++) { double t = a * Math.PI / 180; Line(x + (int)(Math.Cos(t) * r), y + (int)(Math.Sin(t) * r), x + (int)(Math.Cos(t) * r), y + (int)(Math.Sin(t) * r)); } }
        /// <summary>
        /// Stamps a filled 5×5 square centred on the point.
        /// </summary>
        public void Dot(int x, int y) { for (int a = -2; a <= 2; a++) for (int b = -2; b <= 2; b++) Point(x + a, y + b); }
        public void Diamond(int x, int y, int r) { Line(x, y - r, x + r, y); Line(x + r, y, x, y + r); Line(x, y + r, x - r, y); Line(x - r, y, x, y - r); }
        /// <summary>
        /// Joins each of the five vertices to the one two steps ahead (144° on), which makes a
        /// pentagram whose first vertex sits at -90°, the smallest y.
        /// </summary>
        public void Star(int x, int y, int r) { for (int i = 0; i < 5; i++) { double a = (i * 72 - 90) * Math.PI / 180, b = ((i + 2) * 72 - 90) * Math.PI / 180; Line(x + (int)(Math.Cos(a) * r), y + (int)(Math.Sin(a) * r), x + (int)(Math.Cos(b) * r), y + (int)(Math.Sin(b) * r)); } }
        /// <summary>
        /// First writes 0xff000000 around every set pixel as a one-pixel border, then writes
        /// 0xffffffff over the set pixels, so the border pass must run first; untouched pixels stay
        /// 0.
        /// </summary>
        public int[] Finish() { int[] p = new int[64 * 64]; for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) if (mask[y * 64 + x]) for (int a = -1; a <= 1; a++) for (int b = -1; b <= 1; b++) { int xx = x + a, yy = y + b; if (xx >= 0 && xx < 64 && yy >= 0 && yy < 64) p[yy * 64 + xx] = unchecked((int)0xff000000); } for (int i = 0; i < 4096; i++) if (mask[i]) p[i] = unchecked((int)0xffffffff); return p; }
    }
}

/// <summary>
/// Owns three lists that Collect refills on each call; callers read them afterwards and must not
/// keep them across a later Collect.
/// </summary>
public sealed class MinimapScanCandidates
{
    /// <summary>
    /// The ignored set is matched against the short type name, not the full name, and the comparer
    /// fixes the list order after each scan.
    /// </summary>
    private readonly HashSet<string> ignored; private readonly IComparer<UnityEngine.MonoBehaviour> instanceOrder;
    public readonly List<UnityEngine.MonoBehaviour> Interactables = new List<UnityEngine.MonoBehaviour>(256);
    public readonly List<PressurePlateController> Plates = new List<PressurePlateController>(8);
    public readonly List<PingInfoProvider> Providers = new List<PingInfoProvider>(32);
    public MinimapScanCandidates(HashSet<string> ignoredTypes, IComparer<UnityEngine.MonoBehaviour> order) { ignored = ignoredTypes; instanceOrder = order; }
    public void Collect(bool includeFallback, bool includePlates)
    {
        Clear();
        // Without fallback only plates are gathered, and Interactables and Providers stay empty;
        // this branch returns before sorting, so plates keep the order Unity gives them.
        if (!includeFallback) { if (includePlates) Plates.AddRange(UnityEngine.Object.FindObjectsOfType<PressurePlateController>()); return; }
        // FindObjectsSortMode.None gives no set order, which is why the sort after the loop is
        // needed for results that repeat between calls.
        foreach (UnityEngine.Object value in UnityEngine.Object.FindObjectsByType(typeof(UnityEngine.MonoBehaviour), UnityEngine.FindObjectsSortMode.None))
        {
            // Unity's bool conversion also skips objects that have been destroyed but are still
            // referenced.
            UnityEngine.MonoBehaviour source = value as UnityEngine.MonoBehaviour; if (!source) continue;
            if (source is IInteractable && !ignored.Contains(source.GetType().Name)) Interactables.Add(source);
            // One object can go into more than one list, for example an IInteractable that is also
            // a PingInfoProvider.
            PressurePlateController plate = includePlates ? source as PressurePlateController : null; if (plate != null) Plates.Add(plate);
            PingInfoProvider provider = source as PingInfoProvider; if (provider != null) Providers.Add(provider);
        }
        Interactables.Sort(instanceOrder); Plates.Sort(instanceOrder); Providers.Sort(instanceOrder);
    }
    /// <summary>
    /// Empties the lists but keeps their allocated capacity, so repeated scans reuse the same
    /// storage.
    /// </summary>
    public void Clear() { Interactables.Clear(); Plates.Clear(); Providers.Clear(); }
}
