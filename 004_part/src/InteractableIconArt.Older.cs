/*
 * Draws a 64x64 radar icon for an interactable from its name, with no image files. SymbolFor
 * reduces the name to one symbol keyword. Render draws that symbol's strokes on a private Canvas
 * mask. Canvas.Finish then turns the mask into row-major pixel ints. A name that matches nothing
 * gets a generic diamond plus spokes picked from a SHA-256 hash of the name, so each unknown name
 * always gets the same mark.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// Generated vector radar symbols for interactables.
/// No external icon files are required.
/// </summary>
public static class InteractableIconArt
{
    /// <summary>
    /// Maps a name to a symbol keyword by checking substrings in order and returning the first
    /// match, so order decides overlaps. For example, "DRONE_SHOP" becomes "DroneVendor" before the
    /// Shop test runs, and "MultiShop" is tested before "Shop" because every MULTISHOP also
    /// contains SHOP.
    /// </summary>
    public static string SymbolFor(string value)
    {
        // A null name becomes empty, so it falls through to "Unknown". Underscores are removed
        // before the case-insensitive tests, so "Void_Chest" and "VOIDCHEST" match alike.
        string text = (value ?? "").Replace("_", "").ToUpperInvariant();
        // Every drone variant is tested before SCRAPP, SHOP and the other terms, so a drone name
        // never reaches Scrapper or Shop.
        if (text.Contains("DRONE") && (text.Contains("SCRAP") || text.Contains("RECYCL"))) return "DroneScrap";
        if (text.Contains("DRONE") && text.Contains("COMBIN")) return "DroneCombine";
        if (text.Contains("DRONE") && text.Contains("UPGRAD")) return "DroneUpgrade";
        if (text.Contains("DRONE") && (text.Contains("VENDOR") || text.Contains("SHOP"))) return "DroneVendor";
        if (text.Contains("DRONE")) return "Drone";
        if (text.Contains("SCRAPP")) return "Scrapper";
        if (text.Contains("DUPLICATOR") || text.Contains("PRINTER")) return "Printer";
        if (text.Contains("HOLLOW")) return "HollowChest";
        if (text.Contains("TIMEDCHEST") || text.Contains("TIMECHEST")) return "TimedChest";
        if (text.Contains("VOIDCHEST") || text.Contains("VOIDCRADLE") || text.Contains("VOIDLOCKBOX")) return "VoidChest";
        if (text.Contains("LUNARCHEST") || text.Contains("LUNARPOD")) return "LunarPod";
        // The specific chest kinds come before the plain CHEST test further down, which would
        // otherwise catch all of them.
        if (text.Contains("GOLDCHEST") || text.Contains("LEGENDARYCHEST")) return "LegendaryChest";
        if (text.Contains("STEALTH")) return "StealthChest";
        if (text.Contains("CHEST2") || text.Contains("LARGECHEST")) return "LargeChest";
        if (text.Contains("ROULETTE") || text.Contains("OPTIONCHEST")) return "ChoiceChest";
        if (text.Contains("EQUIPMENTBARREL")) return "EquipmentBarrel";
        if (text.Contains("CHEST") || text.Contains("LOCKBOX")) return "Chest";
        if (text.Contains("TRIPLESHOP") || text.Contains("MULTISHOP")) return "MultiShop";
        if (text.Contains("TERMINAL") || text.Contains("SHOP")) return "Shop";
        if (text.Contains("BARREL")) return "Barrel";
        if (text.Contains("NEWT") || text.Contains("LUNARSTATUE")) return "Newt";
        if (text.Contains("HALCYON")) return "Halcyon";
        // Inside the shrine branch the first matching word wins, and a shrine that matches none
        // returns the generic "Shrine".
        if (text.Contains("SHRINE")) {
            if (text.Contains("BLOOD")) return "Blood"; if (text.Contains("CHANCE")) return "Chance";
            if (text.Contains("COMBAT")) return "Combat"; if (text.Contains("HEAL")) return "Healing";
            if (text.Contains("BOSS")) return "Mountain"; if (text.Contains("RESTACK") || text.Contains("ORDER")) return "Order";
            if (text.Contains("CLEANSE")) return "Cleanse"; if (text.Contains("REBIRTH")) return "Rebirth";
            if (text.Contains("DREAD")) return "Dread"; if (text.Contains("DEATH")) return "Death";
            if (text.Contains("CURSE")) return "Curse"; if (text.Contains("CATASTROPHE")) return "Catastrophe";
            if (text.Contains("COLOSSUS")) return "Colossus"; return "Shrine";
        }
        if (text.Contains("TELEPORTER")) return "Teleporter"; if (text.Contains("PORTAL")) return "Portal";
        if (text.Contains("FAN")) return "Fan"; if (text.Contains("GEODE")) return "Geode";
        if (text.Contains("ZIPRAIL")) return "Rail"; if (text.Contains("WAKE")) return "Wake";
        if (text.Contains("GONG")) return "Gong"; if (text.Contains("PEDESTAL") || text.Contains("PILLAR")) return "Pedestal";
        return "Unknown";
    }

    /// <summary>
    /// Returns 4096 ints in rows of 64, one per pixel. The drawing area is mostly y 3 to 49 and x 5
    /// to 58, around a centre near (32,27).
    /// </summary>
    public static int[] Render(string key)
    {
        Canvas c = new Canvas();
        string symbol = SymbolFor(key);
        // All drone symbols share one body drawn here and add a small mark per variant. Plain
        // "Drone" draws only the shared body.
        if (symbol.StartsWith("Drone")) {
            c.Rect(23,22,41,38); c.Line(8,25,23,30,3); c.Line(41,30,56,25,3); c.Line(9,18,9,33,3);
            c.Line(55,18,55,33,3); c.Line(26,43,38,43,3);
            if (symbol == "DroneScrap") { c.Line(21,15,44,45,5); c.Line(44,15,21,45,5); c.Rect(22,48,42,51); }
            else if (symbol == "DroneCombine") { c.Line(32,5,32,20,3); c.Line(25,12,39,12,3); }
            else if (symbol == "DroneUpgrade") { c.Line(32,5,32,20,3); c.Line(23,13,32,4,3); c.Line(32,4,41,13,3); }
            else if (symbol == "DroneVendor") { c.Rect(25,6,39,16); c.Line(32,3,32,19,3); }
        } else if (symbol == "Scrapper") { c.Line(18,39,32,12,3); c.Line(32,12,48,39,3); c.Line(48,39,18,39,3); c.Line(15,32,18,39,3); c.Line(18,39,27,41,3); }
        else if (symbol == "Printer") { c.Rect(12,9,51,24); c.Line(25,25,32,33,3); c.Line(39,25,32,33,3); c.Rect(23,36,41,47); }
        else if (symbol == "HollowChest") { c.Rect(13,29,51,47); c.Rect(26,18,38,29); c.Line(28,14,32,5,3); c.Line(32,5,37,14,3); c.Line(28,14,37,14,3); }
        else if (symbol == "TimedChest") { c.Rect(10,28,54,48); c.Circle(32,17,12); c.Line(32,9,32,17,3); c.Line(32,17,39,20,3); }
        else if (symbol == "VoidChest") { c.Diamond(32,27,22); c.Line(18,16,45,40,3); c.Line(45,16,18,40,3); }
        else if (symbol == "LunarPod") { c.Circle(32,27,21); c.Line(37,7,24,17,3); c.Line(24,17,24,37,3); c.Line(24,37,37,47,3); }
        else if (symbol == "LegendaryChest") { c.Rect(9,18,55,46); c.Star(32,23,15); }
        else if (symbol == "StealthChest") { c.Line(10,16,24,16,3); c.Line(40,16,54,16,3); c.Line(10,16,10,43,3); c.Line(54,16,54,43,3); c.Line(10,43,54,43,3); c.Line(20,35,44,22,3); }
        else if (symbol == "LargeChest") { c.Rect(8,14,55,45); c.Rect(17,6,47,14); c.Line(9,27,55,27,3); c.Rect(28,23,36,33); }
        else if (symbol == "ChoiceChest") { c.Rect(6,21,22,43); c.Rect(24,11,40,43); c.Rect(42,21,58,43); }
        else if (symbol == "Chest") { c.Rect(12,16,52,44); c.Line(13,26,51,26,3); c.Rect(28,22,36,32); }
        else if (symbol == "EquipmentBarrel") { c.Rect(20,8,44,47); c.Line(21,19,43,19,3); c.Line(37,23,28,32,3); c.Line(28,32,37,32,3); c.Line(37,32,28,43,3); }
        else if (symbol == "Barrel") { c.Circle(32,27,20); c.Line(31,12,31,43,3); c.Line(23,19,40,19,3); c.Line(23,34,40,34,3); }
        else if (symbol == "MultiShop") { c.Rect(5,16,20,44); c.Rect(24,16,39,44); c.Rect(43,16,58,44); }
        else if (symbol == "Shop") { c.Rect(12,13,52,44); c.Line(12,23,52,23,3); c.Rect(22,27,42,40); }
        else if (symbol == "Blood") { c.Line(32,6,16,29,3); c.Line(32,6,48,29,3); c.Circle(32,32,16); }
        else if (symbol == "Chance") { c.Rect(13,10,51,47); c.Dot(23,20); c.Dot(41,20); c.Dot(32,29); c.Dot(23,38); c.Dot(41,38); }
        else if (symbol == "Combat") { c.Line(13,9,51,46,3); c.Line(51,9,13,46,3); c.Line(9,34,26,48,3); c.Line(39,48,55,33,3); }
        else if (symbol == "Healing") { c.Line(32,10,12,35,3); c.Line(12,35,52,35,3); c.Line(52,35,32,10,3); c.Line(32,35,32,48,3); }
        else if (symbol == "Mountain") { c.Line(7,45,27,11,3); c.Line(27,11,48,45,3); c.Line(7,45,57,45,3); c.Line(37,27,46,17,3); c.Line(46,17,57,45,3); }
        else if (symbol == "Order") { c.Circle(32,27,19); c.Line(45,10,47,22,3); c.Line(47,22,35,18,3); }
        else if (symbol == "Cleanse") { c.Line(14,32,34,10,3); c.Line(34,10,52,26,3); c.Line(52,26,33,47,3); c.Line(33,47,14,32,3); c.Line(23,23,42,40,3); }
        else if (symbol == "Rebirth") { c.Circle(32,17,11); c.Line(32,28,32,49,3); c.Line(18,35,46,35,3); }
        else if (symbol == "Dread") { c.Line(7,28,32,12,3); c.Line(32,12,57,28,3); c.Line(57,28,32,44,3); c.Line(32,44,7,28,3); c.Circle(32,28,9); }
        else if (symbol == "Death") { c.Circle(32,23,18); c.Dot(24,23); c.Dot(40,23); c.Rect(24,36,40,46); c.Line(32,36,32,46,3); }
        else if (symbol == "Curse") { c.Circle(25,20,13); c.Circle(39,35,13); c.Line(23,22,41,34,3); }
        else if (symbol == "Catastrophe") { c.Line(18,8,35,8,3); c.Line(35,8,25,24,3); c.Line(25,24,46,24,3); c.Line(46,24,20,48,3); }
        else if (symbol == "Halcyon" || symbol == "Geode") { c.Diamond(32,27,22); c.Line(32,5,32,49,3); if (symbol == "Geode") c.Circle(32,27,9); }
        else if (symbol == "Colossus") { c.Rect(13,27,51,47); c.Line(16,27,16,12,3); c.Line(48,27,48,12,3); c.Line(16,12,48,12,3); }
        else if (symbol == "Newt") { c.Circle(32,31,12); c.Line(20,25,9,9,3); c.Line(9,9,9,28,3); c.Line(44,25,55,9,3); c.Line(55,9,55,28,3); }
        else if (symbol == "Teleporter") { c.Line(8,46,56,46,3); c.Line(13,45,23,12,3); c.Line(23,12,41,12,3); c.Line(41,12,51,45,3); c.Circle(32,31,11); }
        else if (symbol == "Portal") { c.Circle(32,27,21); c.Circle(32,27,12); }
        else if (symbol == "Fan") { c.Circle(32,27,21); c.Line(32,27,32,7,3); c.Line(32,27,14,38,3); c.Line(32,27,50,38,3); }
        else if (symbol == "Rail") { c.Line(18,7,18,48,3); c.Line(46,7,46,48,3); for (int y=12;y<49;y+=10) c.Line(18,y,46,y,3); }
        else if (symbol == "Wake") { c.Line(8,39,56,39,3); c.Line(16,39,21,48,3); c.Line(21,48,47,48,3); c.Line(47,48,56,39,3); c.Line(32,36,32,8,3); c.Line(32,8,48,29,3); c.Line(48,29,32,29,3); }
        else if (symbol == "Gong") { c.Circle(32,23,17); c.Line(9,48,55,48,3); c.Line(14,38,14,48,3); c.Line(50,38,50,48,3); }
        else if (symbol == "Pedestal") { c.Rect(18,20,46,47); c.Line(11,20,53,20,3); c.Circle(32,10,7); }
        else { c.Diamond(32,27,22); c.Circle(32,27,8); }
        // Only "Unknown" gets spokes. Other names that reach the final else, such as "Shrine", get
        // the bare diamond and circle.
        if (symbol == "Unknown") {
            // The hash comes from the raw key rather than the normalised text, so two spellings
            // that both map to Unknown can get different spokes.
            byte[] hash; using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
            // Because i/8 is 0 for every i from 0 to 7, the spokes come from the eight bits of the
            // first hash byte. Each set bit draws one spoke of length 17 at a multiple of 45
            // degrees. For example, a byte with only bits 0 and 2 set draws spokes toward (49,27)
            // and (32,44).
            for (int i=0;i<8;i++) if ((hash[i/8] & (1<<(i%8))) != 0) { double a = i * Math.PI / 4; c.Line(32,27,32+(int)(Math.Cos(a)*17),27+(int)(Math.Sin(a)*17),2); }
        }
        return c.Finish();
    }

    /// <summary>
    /// Strokes are recorded in a boolean mask, and pixels are produced only when Finish is called.
    /// Callers draw with the shape methods first and call Finish last.
    /// </summary>
    private class Canvas {
        /// <summary>
        /// The mask is indexed y*64+x.
        /// </summary>
        private readonly bool[] mask = new bool[64*64];
        /// <summary>
        /// Points outside 0..63 are dropped silently, so shapes can run off the edge without
        /// errors.
        /// </summary>
        public void Point(int x,int y) { if (x>=0&&x<64&&y>=0&&y<64) mask[y*64+x]=true; }
        /// <summary>
        /// Steps along the longer axis, one point per unit, and stamps a square of side
        /// 2*(width/2)+1 at each point. That side is 3 for width 2 or 3 and 5 for width 5.
        /// </summary>
        public void Line(int x,int y,int xx,int yy,int width = 3) {
            int steps=Math.Max(Math.Abs(xx-x),Math.Abs(yy-y));
            // Integer division truncates each step. For Line(8,25,23,30) there are 15 steps, and
            // at i=3 the point is (8+15*3/15, 25+5*3/15) = (11,26). When both ends coincide, steps
            // is 0 and only one point is drawn.
            for(int i=0;i<=steps;i++){int cx=steps==0?x:x+(xx-x)*i/steps;int cy=steps==0?y:y+(yy-y)*i/steps;
            for(int a=-width/2;a<=width/2;a++) for(int b=-width/2;b<=width/2;b++) Point(cx+a,cy+b);}
        }
        public void Rect(int x,int y,int xx,int yy){Line(x,y,xx,y,3);Line(xx,y,xx,yy,3);Line(xx,yy,x,yy,3);Line(x,yy,x,y,3);}
        /// <summary>
        /// Stamps 360 single points, one per degree, on the truncated radius. The 3x3 stamp closes
        /// the gaps left by rounding.
        /// </summary>
        public void Circle(int x,int y,int r){for(int i=0;i<360;i++){double a=i*Math.PI/180;Line(x+(int)(Math.Cos(a)*r),y+(int)(Math.Sin(a)*r),x+(int)(Math.Cos(a)*r),y+(int)(Math.Sin(a)*r),3);}}
        /// <summary>
        /// A filled 5x5 square, independent of the line width.
        /// </summary>
        public void Dot(int x,int y){for(int a=-2;a<=2;a++) for(int b=-2;b<=2;b++)Point(x+a,y+b);}
        public void Diamond(int x,int y,int r){Line(x,y-r,x+r,y,3);Line(x+r,y,x,y+r,3);Line(x,y+r,x-r,y,3);Line(x-r,y,x,y-r,3);}
        /// <summary>
        /// Joins each of five vertices to the vertex two places ahead, which gives a pentagram. The
        /// -90 degree offset puts the first vertex at y-r.
        /// </summary>
        public void Star(int x,int y,int r){for(int i=0;i<5;i++){double a=(i*72-90)*Math.PI/180;double b=((i+2)*72-90)*Math.PI/180;Line(x+(int)(Math.Cos(a)*r),y+(int)(Math.Sin(a)*r),x+(int)(Math.Cos(b)*r),y+(int)(Math.Sin(b)*r),3);}}
        /// <summary>
        /// Two passes are needed. The first writes 0xff000000 into the 3x3 neighbourhood of each
        /// set mask cell, giving a one-pixel halo. The second overwrites the mask cells themselves
        /// with 0xffffffff, so strokes always sit on top of their halo. Cells that are neither stay
        /// 0.
        /// </summary>
        public int[] Finish() {
            int[] pixels=new int[64*64];
            for(int y=0;y<64;y++)for(int x=0;x<64;x++) if(mask[y*64+x]) for(int a=-1;a<=1;a++)for(int b=-1;b<=1;b++){int xx=x+a,yy=y+b;if(xx>=0&&xx<64&&yy>=0&&yy<64)pixels[yy*64+xx]=unchecked((int)0xff000000);}
            for(int i=0;i<4096;i++) if(mask[i]) pixels[i]=unchecked((int)0xffffffff);
            return pixels;
        }
    }
}
