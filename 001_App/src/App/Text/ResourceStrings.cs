/*
 * Serves a fixed table of 374 strings, numbered 0 to 373, each kept as a UTF-8 byte slice of the
 * shared EncodedBlob array and decoded only when its accessor is first called. Each CachedStringN
 * accessor reads slot N of Cache. While that slot is null, it calls DecodeString with its own
 * index, byte offset and byte length, and DecodeString decodes the slice, writes the result back
 * into the same slot and returns it. Both static arrays are shared by every accessor and must be
 * assigned before the first call, because nothing here creates them. The slices sit back to back:
 * each offset is the previous offset plus the previous length, running from 0 to the end at byte
 * 11355.
 */
namespace App.Text
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class ResourceStrings
    {
        /// <summary>
        /// Holds the UTF-8 bytes of every entry joined with no separators or terminators, so entry
        /// boundaries exist only as the offset and length pairs that the accessors pass. To serve
        /// all 374 accessors it must be at least 11355 bytes long (last offset 11331 plus length
        /// 24). If it is shorter, the accessors whose slice runs past its end throw when they
        /// decode. Changing its bytes after some entries are cached does not change those cached
        /// strings, because a filled slot is never decoded again.
        /// </summary>
        internal static byte[] EncodedBlob;
        /// <summary>
        /// Has one slot per entry: slot N belongs to CachedStringN, so its length must be at least
        /// 374 for accessor 373 to work. A null array makes every accessor throw
        /// NullReferenceException, and a shorter array makes the higher accessors throw
        /// IndexOutOfRangeException. A null slot means the entry has not been decoded yet. Any
        /// non-null value in a slot, whatever wrote it, is returned as it is without reading
        /// EncodedBlob.
        /// </summary>
        internal static string[] Cache;
        /// <summary>
        /// Decodes one slice and remembers the result. The index argument picks the Cache slot,
        /// while offset and length are byte positions in EncodedBlob, not character counts. An
        /// entry containing multi-byte UTF-8 sequences therefore yields fewer chars than its
        /// length: a three-byte sequence becomes one char. There is no lock, so two threads
        /// reaching the same empty slot can both decode it and both write it. Since both read the
        /// same bytes, the cost is only repeated work, as long as EncodedBlob is not changed
        /// between the two reads.
        /// </summary>
        private static string DecodeString(int index, int offset, int length)
        {
            // Encoding.UTF8.GetString throws ArgumentNullException for a null array. It throws
            // ArgumentOutOfRangeException when offset or length is negative or when offset plus
            // length passes the end of the array. Malformed byte sequences are not rejected; they
            // become the U+FFFD replacement character, because Encoding.UTF8 uses a replacement
            // fallback.
            string value = System.Text.Encoding.UTF8.GetString(EncodedBlob, offset, length);
            // Storing the value before returning it is what lets the accessor's null check succeed
            // next time; without this write, every call would decode again and allocate a new
            // string. The write happens only after GetString returns, so a decode that throws
            // leaves the slot null and a later call tries again.
            Cache[index] = value;
            // The returned reference is the same one just stored, so the first caller and all
            // later callers of this accessor get the same string instance, unless two threads
            // raced to decode it.
            return value;
        }
        /// <summary>
        /// Every accessor follows this pattern. The null-coalescing operator returns the cached
        /// slot when it is non-null and calls DecodeString only otherwise. In each line the index
        /// passed to DecodeString equals the slot being read, so the value is written back where
        /// the check looks for it. Entry 0 opens the blob and covers bytes 0 to 105.
        /// </summary>
        public static string CachedString0() { return Cache[0] ?? DecodeString(0, 0, 106); }
        /// <summary>
        /// Offsets chain: this slice starts at 106, the end of entry 0 (0 + 106), and covers bytes
        /// 106 to 166. Changing any one length without moving every later offset by the same amount
        /// makes neighbouring entries overlap or leaves bytes between them unread.
        /// </summary>
        public static string CachedString1() { return Cache[1] ?? DecodeString(1, 106, 61); }
        /// <summary>
        /// 106 + 61 = 167, the same chaining applied again. Every later accessor keeps it, through
        /// to the last entry.
        /// </summary>
        public static string CachedString2() { return Cache[2] ?? DecodeString(2, 167, 56); }
        public static string CachedString3() { return Cache[3] ?? DecodeString(3, 223, 71); }
        public static string CachedString4() { return Cache[4] ?? DecodeString(4, 294, 128); }
        public static string CachedString5() { return Cache[5] ?? DecodeString(5, 422, 61); }
        public static string CachedString6() { return Cache[6] ?? DecodeString(6, 483, 30); }
        public static string CachedString7() { return Cache[7] ?? DecodeString(7, 513, 99); }
        public static string CachedString8() { return Cache[8] ?? DecodeString(8, 612, 45); }
        public static string CachedString9() { return Cache[9] ?? DecodeString(9, 657, 97); }
        public static string CachedString10() { return Cache[10] ?? DecodeString(10, 754, 34); }
        public static string CachedString11() { return Cache[11] ?? DecodeString(11, 788, 31); }
        /// <summary>
        /// At 133 bytes this is the longest of the first twenty entries. It spans bytes 819 to 951
        /// and ends exactly where entry 13 begins, at 952.
        /// </summary>
        public static string CachedString12() { return Cache[12] ?? DecodeString(12, 819, 133); }
        public static string CachedString13() { return Cache[13] ?? DecodeString(13, 952, 67); }
        public static string CachedString14() { return Cache[14] ?? DecodeString(14, 1019, 49); }
        public static string CachedString15() { return Cache[15] ?? DecodeString(15, 1068, 53); }
        public static string CachedString16() { return Cache[16] ?? DecodeString(16, 1121, 65); }
        public static string CachedString17() { return Cache[17] ?? DecodeString(17, 1186, 22); }
        public static string CachedString18() { return Cache[18] ?? DecodeString(18, 1208, 77); }
        public static string CachedString19() { return Cache[19] ?? DecodeString(19, 1285, 54); }
        public static string CachedString20() { return Cache[20] ?? DecodeString(20, 1339, 95); }
        public static string CachedString21() { return Cache[21] ?? DecodeString(21, 1434, 78); }
        public static string CachedString22() { return Cache[22] ?? DecodeString(22, 1512, 41); }
        public static string CachedString23() { return Cache[23] ?? DecodeString(23, 1553, 64); }
        /// <summary>
        /// Entries 24 to 28 are each over 100 bytes. Entry 24 covers 1617 to 1735, and 1617 + 119 =
        /// 1736 is where entry 25 starts.
        /// </summary>
        public static string CachedString24() { return Cache[24] ?? DecodeString(24, 1617, 119); }
        public static string CachedString25() { return Cache[25] ?? DecodeString(25, 1736, 120); }
        public static string CachedString26() { return Cache[26] ?? DecodeString(26, 1856, 115); }
        public static string CachedString27() { return Cache[27] ?? DecodeString(27, 1971, 101); }
        public static string CachedString28() { return Cache[28] ?? DecodeString(28, 2072, 104); }
        public static string CachedString29() { return Cache[29] ?? DecodeString(29, 2176, 53); }
        public static string CachedString30() { return Cache[30] ?? DecodeString(30, 2229, 30); }
        public static string CachedString31() { return Cache[31] ?? DecodeString(31, 2259, 38); }
        public static string CachedString32() { return Cache[32] ?? DecodeString(32, 2297, 22); }
        public static string CachedString33() { return Cache[33] ?? DecodeString(33, 2319, 21); }
        /// <summary>
        /// This entry is zero bytes long, so GetString reads no bytes from the blob. Its result is
        /// still non-null, so after the first call the slot is filled and this accessor does not
        /// decode again. Because it uses no bytes, entry 35 starts at the same offset, 2340.
        /// </summary>
        public static string CachedString34() { return Cache[34] ?? DecodeString(34, 2340, 0); }
        /// <summary>
        /// Shares offset 2340 with entry 34 only because entry 34 is empty. This entry is the first
        /// to actually read byte 2340, and it runs for 37 bytes up to 2376.
        /// </summary>
        public static string CachedString35() { return Cache[35] ?? DecodeString(35, 2340, 37); }
        /// <summary>
        /// Entries 36 to 50 are short, between 2 and 6 bytes each. A two-byte slice decodes to one
        /// char if its bytes form a single two-byte sequence, and to two chars if they are two
        /// ASCII bytes.
        /// </summary>
        public static string CachedString36() { return Cache[36] ?? DecodeString(36, 2377, 2); }
        public static string CachedString37() { return Cache[37] ?? DecodeString(37, 2379, 3); }
        public static string CachedString38() { return Cache[38] ?? DecodeString(38, 2382, 5); }
        public static string CachedString39() { return Cache[39] ?? DecodeString(39, 2387, 5); }
        public static string CachedString40() { return Cache[40] ?? DecodeString(40, 2392, 6); }
        public static string CachedString41() { return Cache[41] ?? DecodeString(41, 2398, 3); }
        public static string CachedString42() { return Cache[42] ?? DecodeString(42, 2401, 5); }
        public static string CachedString43() { return Cache[43] ?? DecodeString(43, 2406, 5); }
        public static string CachedString44() { return Cache[44] ?? DecodeString(44, 2411, 5); }
        public static string CachedString45() { return Cache[45] ?? DecodeString(45, 2416, 5); }
        public static string CachedString46() { return Cache[46] ?? DecodeString(46, 2421, 3); }
        public static string CachedString47() { return Cache[47] ?? DecodeString(47, 2424, 5); }
        public static string CachedString48() { return Cache[48] ?? DecodeString(48, 2429, 6); }
        public static string CachedString49() { return Cache[49] ?? DecodeString(49, 2435, 3); }
        public static string CachedString50() { return Cache[50] ?? DecodeString(50, 2438, 2); }
        /// <summary>
        /// 2438 + 2 = 2440. Entries 51 to 54 then take 12, 11, 15 and 14 bytes, which brings the
        /// next start to 2492.
        /// </summary>
        public static string CachedString51() { return Cache[51] ?? DecodeString(51, 2440, 12); }
        public static string CachedString52() { return Cache[52] ?? DecodeString(52, 2452, 11); }
        public static string CachedString53() { return Cache[53] ?? DecodeString(53, 2463, 15); }
        public static string CachedString54() { return Cache[54] ?? DecodeString(54, 2478, 14); }
        public static string CachedString55() { return Cache[55] ?? DecodeString(55, 2492, 9); }
        /// <summary>
        /// A single byte: an ASCII byte decodes to one char, while a lone byte of 0x80 or above is
        /// an incomplete UTF-8 sequence and becomes U+FFFD. The same holds for the other one-byte
        /// entries, 128, 132, 133, 221, 245, 246, 256 and 359.
        /// </summary>
        public static string CachedString56() { return Cache[56] ?? DecodeString(56, 2501, 1); }
        public static string CachedString57() { return Cache[57] ?? DecodeString(57, 2502, 4); }
        public static string CachedString58() { return Cache[58] ?? DecodeString(58, 2506, 2); }
        public static string CachedString59() { return Cache[59] ?? DecodeString(59, 2508, 8); }
        public static string CachedString60() { return Cache[60] ?? DecodeString(60, 2516, 7); }
        public static string CachedString61() { return Cache[61] ?? DecodeString(61, 2523, 5); }
        public static string CachedString62() { return Cache[62] ?? DecodeString(62, 2528, 30); }
        public static string CachedString63() { return Cache[63] ?? DecodeString(63, 2558, 21); }
        public static string CachedString64() { return Cache[64] ?? DecodeString(64, 2579, 17); }
        public static string CachedString65() { return Cache[65] ?? DecodeString(65, 2596, 27); }
        public static string CachedString66() { return Cache[66] ?? DecodeString(66, 2623, 16); }
        public static string CachedString67() { return Cache[67] ?? DecodeString(67, 2639, 28); }
        public static string CachedString68() { return Cache[68] ?? DecodeString(68, 2667, 17); }
        /// <summary>
        /// 2667 + 17 = 2684. The accessors in this stretch differ only in their numbers, so editing
        /// one safely means checking it against both of its neighbours.
        /// </summary>
        public static string CachedString69() { return Cache[69] ?? DecodeString(69, 2684, 29); }
        public static string CachedString70() { return Cache[70] ?? DecodeString(70, 2713, 20); }
        public static string CachedString71() { return Cache[71] ?? DecodeString(71, 2733, 27); }
        public static string CachedString72() { return Cache[72] ?? DecodeString(72, 2760, 18); }
        public static string CachedString73() { return Cache[73] ?? DecodeString(73, 2778, 45); }
        public static string CachedString74() { return Cache[74] ?? DecodeString(74, 2823, 19); }
        public static string CachedString75() { return Cache[75] ?? DecodeString(75, 2842, 27); }
        public static string CachedString76() { return Cache[76] ?? DecodeString(76, 2869, 27); }
        public static string CachedString77() { return Cache[77] ?? DecodeString(77, 2896, 17); }
        public static string CachedString78() { return Cache[78] ?? DecodeString(78, 2913, 12); }
        public static string CachedString79() { return Cache[79] ?? DecodeString(79, 2925, 5); }
        public static string CachedString80() { return Cache[80] ?? DecodeString(80, 2930, 20); }
        public static string CachedString81() { return Cache[81] ?? DecodeString(81, 2950, 19); }
        public static string CachedString82() { return Cache[82] ?? DecodeString(82, 2969, 16); }
        public static string CachedString83() { return Cache[83] ?? DecodeString(83, 2985, 12); }
        public static string CachedString84() { return Cache[84] ?? DecodeString(84, 2997, 9); }
        public static string CachedString85() { return Cache[85] ?? DecodeString(85, 3006, 4); }
        /// <summary>
        /// Entries 86 to 91 are all longer than the entries just before them, ranging from 61 to
        /// 181 bytes. This one covers 3010 to 3105.
        /// </summary>
        public static string CachedString86() { return Cache[86] ?? DecodeString(86, 3010, 96); }
        public static string CachedString87() { return Cache[87] ?? DecodeString(87, 3106, 61); }
        public static string CachedString88() { return Cache[88] ?? DecodeString(88, 3167, 101); }
        public static string CachedString89() { return Cache[89] ?? DecodeString(89, 3268, 80); }
        /// <summary>
        /// The 181-byte slice of entry 90 covers 3348 to 3528, and 3348 + 181 = 3529 is where entry
        /// 91 starts.
        /// </summary>
        public static string CachedString90() { return Cache[90] ?? DecodeString(90, 3348, 181); }
        public static string CachedString91() { return Cache[91] ?? DecodeString(91, 3529, 167); }
        public static string CachedString92() { return Cache[92] ?? DecodeString(92, 3696, 18); }
        public static string CachedString93() { return Cache[93] ?? DecodeString(93, 3714, 39); }
        public static string CachedString94() { return Cache[94] ?? DecodeString(94, 3753, 34); }
        public static string CachedString95() { return Cache[95] ?? DecodeString(95, 3787, 14); }
        public static string CachedString96() { return Cache[96] ?? DecodeString(96, 3801, 77); }
        public static string CachedString97() { return Cache[97] ?? DecodeString(97, 3878, 67); }
        public static string CachedString98() { return Cache[98] ?? DecodeString(98, 3945, 52); }
        public static string CachedString99() { return Cache[99] ?? DecodeString(99, 3997, 52); }
        /// <summary>
        /// The slot check and the slice are independent: if something else has already filled
        /// Cache[100], this accessor returns that value and never reads bytes 4049 to 4136.
        /// </summary>
        public static string CachedString100() { return Cache[100] ?? DecodeString(100, 4049, 88); }
        public static string CachedString101() { return Cache[101] ?? DecodeString(101, 4137, 83); }
        public static string CachedString102() { return Cache[102] ?? DecodeString(102, 4220, 21); }
        public static string CachedString103() { return Cache[103] ?? DecodeString(103, 4241, 21); }
        public static string CachedString104() { return Cache[104] ?? DecodeString(104, 4262, 16); }
        public static string CachedString105() { return Cache[105] ?? DecodeString(105, 4278, 79); }
        public static string CachedString106() { return Cache[106] ?? DecodeString(106, 4357, 57); }
        public static string CachedString107() { return Cache[107] ?? DecodeString(107, 4414, 82); }
        public static string CachedString108() { return Cache[108] ?? DecodeString(108, 4496, 72); }
        public static string CachedString109() { return Cache[109] ?? DecodeString(109, 4568, 9); }
        public static string CachedString110() { return Cache[110] ?? DecodeString(110, 4577, 91); }
        public static string CachedString111() { return Cache[111] ?? DecodeString(111, 4668, 77); }
        public static string CachedString112() { return Cache[112] ?? DecodeString(112, 4745, 108); }
        public static string CachedString113() { return Cache[113] ?? DecodeString(113, 4853, 86); }
        /// <summary>
        /// Entries 114 to 125 are each longer than 100 bytes; this one takes 158, from 4939 to
        /// 5096. Each is still decoded with one GetString call, since the slice is never split or
        /// streamed.
        /// </summary>
        public static string CachedString114() { return Cache[114] ?? DecodeString(114, 4939, 158); }
        public static string CachedString115() { return Cache[115] ?? DecodeString(115, 5097, 118); }
        public static string CachedString116() { return Cache[116] ?? DecodeString(116, 5215, 135); }
        public static string CachedString117() { return Cache[117] ?? DecodeString(117, 5350, 121); }
        public static string CachedString118() { return Cache[118] ?? DecodeString(118, 5471, 117); }
        public static string CachedString119() { return Cache[119] ?? DecodeString(119, 5588, 122); }
        public static string CachedString120() { return Cache[120] ?? DecodeString(120, 5710, 132); }
        public static string CachedString121() { return Cache[121] ?? DecodeString(121, 5842, 118); }
        public static string CachedString122() { return Cache[122] ?? DecodeString(122, 5960, 129); }
        public static string CachedString123() { return Cache[123] ?? DecodeString(123, 6089, 120); }
        public static string CachedString124() { return Cache[124] ?? DecodeString(124, 6209, 140); }
        public static string CachedString125() { return Cache[125] ?? DecodeString(125, 6349, 125); }
        /// <summary>
        /// After that run, entry 126 drops back to 5 bytes at 6474, which equals 6349 + 125 from
        /// entry 125.
        /// </summary>
        public static string CachedString126() { return Cache[126] ?? DecodeString(126, 6474, 5); }
        public static string CachedString127() { return Cache[127] ?? DecodeString(127, 6479, 4); }
        public static string CachedString128() { return Cache[128] ?? DecodeString(128, 6483, 1); }
        public static string CachedString129() { return Cache[129] ?? DecodeString(129, 6484, 14); }
        public static string CachedString130() { return Cache[130] ?? DecodeString(130, 6498, 7); }
        public static string CachedString131() { return Cache[131] ?? DecodeString(131, 6505, 8); }
        public static string CachedString132() { return Cache[132] ?? DecodeString(132, 6513, 1); }
        public static string CachedString133() { return Cache[133] ?? DecodeString(133, 6514, 1); }
        public static string CachedString134() { return Cache[134] ?? DecodeString(134, 6515, 2); }
        public static string CachedString135() { return Cache[135] ?? DecodeString(135, 6517, 4); }
        /// <summary>
        /// 6517 + 4 = 6521. The following entries range from 5 to 28 bytes up to entry 160.
        /// </summary>
        public static string CachedString136() { return Cache[136] ?? DecodeString(136, 6521, 11); }
        public static string CachedString137() { return Cache[137] ?? DecodeString(137, 6532, 20); }
        public static string CachedString138() { return Cache[138] ?? DecodeString(138, 6552, 26); }
        public static string CachedString139() { return Cache[139] ?? DecodeString(139, 6578, 5); }
        public static string CachedString140() { return Cache[140] ?? DecodeString(140, 6583, 5); }
        public static string CachedString141() { return Cache[141] ?? DecodeString(141, 6588, 6); }
        public static string CachedString142() { return Cache[142] ?? DecodeString(142, 6594, 9); }
        public static string CachedString143() { return Cache[143] ?? DecodeString(143, 6603, 8); }
        public static string CachedString144() { return Cache[144] ?? DecodeString(144, 6611, 9); }
        public static string CachedString145() { return Cache[145] ?? DecodeString(145, 6620, 5); }
        public static string CachedString146() { return Cache[146] ?? DecodeString(146, 6625, 27); }
        public static string CachedString147() { return Cache[147] ?? DecodeString(147, 6652, 28); }
        public static string CachedString148() { return Cache[148] ?? DecodeString(148, 6680, 8); }
        public static string CachedString149() { return Cache[149] ?? DecodeString(149, 6688, 16); }
        public static string CachedString150() { return Cache[150] ?? DecodeString(150, 6704, 17); }
        public static string CachedString151() { return Cache[151] ?? DecodeString(151, 6721, 11); }
        public static string CachedString152() { return Cache[152] ?? DecodeString(152, 6732, 12); }
        /// <summary>
        /// 6744 + 28 = 6772. Only the byte count is fixed here; the number of chars this entry
        /// yields depends on how many multi-byte sequences the slice holds.
        /// </summary>
        public static string CachedString153() { return Cache[153] ?? DecodeString(153, 6744, 28); }
        public static string CachedString154() { return Cache[154] ?? DecodeString(154, 6772, 15); }
        public static string CachedString155() { return Cache[155] ?? DecodeString(155, 6787, 14); }
        public static string CachedString156() { return Cache[156] ?? DecodeString(156, 6801, 9); }
        public static string CachedString157() { return Cache[157] ?? DecodeString(157, 6810, 31); }
        public static string CachedString158() { return Cache[158] ?? DecodeString(158, 6841, 27); }
        public static string CachedString159() { return Cache[159] ?? DecodeString(159, 6868, 28); }
        public static string CachedString160() { return Cache[160] ?? DecodeString(160, 6896, 23); }
        public static string CachedString161() { return Cache[161] ?? DecodeString(161, 6919, 78); }
        public static string CachedString162() { return Cache[162] ?? DecodeString(162, 6997, 17); }
        public static string CachedString163() { return Cache[163] ?? DecodeString(163, 7014, 21); }
        public static string CachedString164() { return Cache[164] ?? DecodeString(164, 7035, 23); }
        public static string CachedString165() { return Cache[165] ?? DecodeString(165, 7058, 25); }
        public static string CachedString166() { return Cache[166] ?? DecodeString(166, 7083, 23); }
        public static string CachedString167() { return Cache[167] ?? DecodeString(167, 7106, 7); }
        public static string CachedString168() { return Cache[168] ?? DecodeString(168, 7113, 38); }
        public static string CachedString169() { return Cache[169] ?? DecodeString(169, 7151, 10); }
        public static string CachedString170() { return Cache[170] ?? DecodeString(170, 7161, 6); }
        /// <summary>
        /// The largest slice in the table, 892 bytes covering 7167 to 8058. It is decoded only on
        /// the first call of this accessor, and the string then stays referenced from Cache for as
        /// long as that array is kept.
        /// </summary>
        public static string CachedString171() { return Cache[171] ?? DecodeString(171, 7167, 892); }
        /// <summary>
        /// Starts at 7167 + 892 = 8059, immediately after the largest entry.
        /// </summary>
        public static string CachedString172() { return Cache[172] ?? DecodeString(172, 8059, 18); }
        public static string CachedString173() { return Cache[173] ?? DecodeString(173, 8077, 11); }
        public static string CachedString174() { return Cache[174] ?? DecodeString(174, 8088, 11); }
        public static string CachedString175() { return Cache[175] ?? DecodeString(175, 8099, 5); }
        public static string CachedString176() { return Cache[176] ?? DecodeString(176, 8104, 24); }
        public static string CachedString177() { return Cache[177] ?? DecodeString(177, 8128, 16); }
        public static string CachedString178() { return Cache[178] ?? DecodeString(178, 8144, 15); }
        public static string CachedString179() { return Cache[179] ?? DecodeString(179, 8159, 30); }
        public static string CachedString180() { return Cache[180] ?? DecodeString(180, 8189, 25); }
        public static string CachedString181() { return Cache[181] ?? DecodeString(181, 8214, 6); }
        public static string CachedString182() { return Cache[182] ?? DecodeString(182, 8220, 5); }
        public static string CachedString183() { return Cache[183] ?? DecodeString(183, 8225, 8); }
        public static string CachedString184() { return Cache[184] ?? DecodeString(184, 8233, 20); }
        /// <summary>
        /// Entries 185 and 186 take 72 and 60 bytes: 8253 + 72 = 8325, and 8325 + 60 = 8385 is the
        /// start of entry 187.
        /// </summary>
        public static string CachedString185() { return Cache[185] ?? DecodeString(185, 8253, 72); }
        public static string CachedString186() { return Cache[186] ?? DecodeString(186, 8325, 60); }
        public static string CachedString187() { return Cache[187] ?? DecodeString(187, 8385, 12); }
        public static string CachedString188() { return Cache[188] ?? DecodeString(188, 8397, 8); }
        public static string CachedString189() { return Cache[189] ?? DecodeString(189, 8405, 6); }
        public static string CachedString190() { return Cache[190] ?? DecodeString(190, 8411, 73); }
        public static string CachedString191() { return Cache[191] ?? DecodeString(191, 8484, 68); }
        public static string CachedString192() { return Cache[192] ?? DecodeString(192, 8552, 62); }
        public static string CachedString193() { return Cache[193] ?? DecodeString(193, 8614, 13); }
        public static string CachedString194() { return Cache[194] ?? DecodeString(194, 8627, 27); }
        public static string CachedString195() { return Cache[195] ?? DecodeString(195, 8654, 8); }
        public static string CachedString196() { return Cache[196] ?? DecodeString(196, 8662, 12); }
        /// <summary>
        /// 8674 + 8 = 8682. The entries in this stretch are 8 to 37 bytes long.
        /// </summary>
        public static string CachedString197() { return Cache[197] ?? DecodeString(197, 8674, 8); }
        public static string CachedString198() { return Cache[198] ?? DecodeString(198, 8682, 19); }
        public static string CachedString199() { return Cache[199] ?? DecodeString(199, 8701, 14); }
        public static string CachedString200() { return Cache[200] ?? DecodeString(200, 8715, 11); }
        public static string CachedString201() { return Cache[201] ?? DecodeString(201, 8726, 14); }
        public static string CachedString202() { return Cache[202] ?? DecodeString(202, 8740, 17); }
        public static string CachedString203() { return Cache[203] ?? DecodeString(203, 8757, 10); }
        public static string CachedString204() { return Cache[204] ?? DecodeString(204, 8767, 37); }
        public static string CachedString205() { return Cache[205] ?? DecodeString(205, 8804, 36); }
        public static string CachedString206() { return Cache[206] ?? DecodeString(206, 8840, 8); }
        public static string CachedString207() { return Cache[207] ?? DecodeString(207, 8848, 5); }
        /// <summary>
        /// Entries 208 and 209 are long neighbours of 186 and 195 bytes. 8853 + 186 = 9039 is where
        /// entry 209 starts, and entry 210 starts at 9039 + 195 = 9234.
        /// </summary>
        public static string CachedString208() { return Cache[208] ?? DecodeString(208, 8853, 186); }
        public static string CachedString209() { return Cache[209] ?? DecodeString(209, 9039, 195); }
        public static string CachedString210() { return Cache[210] ?? DecodeString(210, 9234, 8); }
        public static string CachedString211() { return Cache[211] ?? DecodeString(211, 9242, 7); }
        public static string CachedString212() { return Cache[212] ?? DecodeString(212, 9249, 9); }
        public static string CachedString213() { return Cache[213] ?? DecodeString(213, 9258, 7); }
        public static string CachedString214() { return Cache[214] ?? DecodeString(214, 9265, 17); }
        public static string CachedString215() { return Cache[215] ?? DecodeString(215, 9282, 22); }
        public static string CachedString216() { return Cache[216] ?? DecodeString(216, 9304, 17); }
        public static string CachedString217() { return Cache[217] ?? DecodeString(217, 9321, 16); }
        public static string CachedString218() { return Cache[218] ?? DecodeString(218, 9337, 19); }
        public static string CachedString219() { return Cache[219] ?? DecodeString(219, 9356, 16); }
        public static string CachedString220() { return Cache[220] ?? DecodeString(220, 9372, 2); }
        public static string CachedString221() { return Cache[221] ?? DecodeString(221, 9374, 1); }
        public static string CachedString222() { return Cache[222] ?? DecodeString(222, 9375, 9); }
        public static string CachedString223() { return Cache[223] ?? DecodeString(223, 9384, 19); }
        public static string CachedString224() { return Cache[224] ?? DecodeString(224, 9403, 19); }
        public static string CachedString225() { return Cache[225] ?? DecodeString(225, 9422, 23); }
        public static string CachedString226() { return Cache[226] ?? DecodeString(226, 9445, 20); }
        public static string CachedString227() { return Cache[227] ?? DecodeString(227, 9465, 19); }
        public static string CachedString228() { return Cache[228] ?? DecodeString(228, 9484, 43); }
        public static string CachedString229() { return Cache[229] ?? DecodeString(229, 9527, 14); }
        public static string CachedString230() { return Cache[230] ?? DecodeString(230, 9541, 12); }
        /// <summary>
        /// A 93-byte entry among short ones, starting at 9553. The next offset is 9553 + 93 = 9646.
        /// </summary>
        public static string CachedString231() { return Cache[231] ?? DecodeString(231, 9553, 93); }
        public static string CachedString232() { return Cache[232] ?? DecodeString(232, 9646, 13); }
        public static string CachedString233() { return Cache[233] ?? DecodeString(233, 9659, 15); }
        public static string CachedString234() { return Cache[234] ?? DecodeString(234, 9674, 13); }
        public static string CachedString235() { return Cache[235] ?? DecodeString(235, 9687, 14); }
        public static string CachedString236() { return Cache[236] ?? DecodeString(236, 9701, 5); }
        public static string CachedString237() { return Cache[237] ?? DecodeString(237, 9706, 10); }
        public static string CachedString238() { return Cache[238] ?? DecodeString(238, 9716, 9); }
        public static string CachedString239() { return Cache[239] ?? DecodeString(239, 9725, 13); }
        public static string CachedString240() { return Cache[240] ?? DecodeString(240, 9738, 16); }
        public static string CachedString241() { return Cache[241] ?? DecodeString(241, 9754, 13); }
        public static string CachedString242() { return Cache[242] ?? DecodeString(242, 9767, 14); }
        /// <summary>
        /// 9767 + 14 = 9781. Entries 245 and 246, a few lines below, are one byte each.
        /// </summary>
        public static string CachedString243() { return Cache[243] ?? DecodeString(243, 9781, 14); }
        public static string CachedString244() { return Cache[244] ?? DecodeString(244, 9795, 15); }
        public static string CachedString245() { return Cache[245] ?? DecodeString(245, 9810, 1); }
        public static string CachedString246() { return Cache[246] ?? DecodeString(246, 9811, 1); }
        public static string CachedString247() { return Cache[247] ?? DecodeString(247, 9812, 11); }
        public static string CachedString248() { return Cache[248] ?? DecodeString(248, 9823, 12); }
        public static string CachedString249() { return Cache[249] ?? DecodeString(249, 9835, 12); }
        public static string CachedString250() { return Cache[250] ?? DecodeString(250, 9847, 10); }
        public static string CachedString251() { return Cache[251] ?? DecodeString(251, 9857, 14); }
        public static string CachedString252() { return Cache[252] ?? DecodeString(252, 9871, 4); }
        public static string CachedString253() { return Cache[253] ?? DecodeString(253, 9875, 6); }
        public static string CachedString254() { return Cache[254] ?? DecodeString(254, 9881, 11); }
        public static string CachedString255() { return Cache[255] ?? DecodeString(255, 9892, 6); }
        public static string CachedString256() { return Cache[256] ?? DecodeString(256, 9898, 1); }
        public static string CachedString257() { return Cache[257] ?? DecodeString(257, 9899, 14); }
        public static string CachedString258() { return Cache[258] ?? DecodeString(258, 9913, 10); }
        public static string CachedString259() { return Cache[259] ?? DecodeString(259, 9923, 25); }
        public static string CachedString260() { return Cache[260] ?? DecodeString(260, 9948, 12); }
        public static string CachedString261() { return Cache[261] ?? DecodeString(261, 9960, 6); }
        public static string CachedString262() { return Cache[262] ?? DecodeString(262, 9966, 19); }
        public static string CachedString263() { return Cache[263] ?? DecodeString(263, 9985, 7); }
        public static string CachedString264() { return Cache[264] ?? DecodeString(264, 9992, 7); }
        public static string CachedString265() { return Cache[265] ?? DecodeString(265, 9999, 14); }
        public static string CachedString266() { return Cache[266] ?? DecodeString(266, 10013, 3); }
        public static string CachedString267() { return Cache[267] ?? DecodeString(267, 10016, 4); }
        public static string CachedString268() { return Cache[268] ?? DecodeString(268, 10020, 16); }
        public static string CachedString269() { return Cache[269] ?? DecodeString(269, 10036, 11); }
        public static string CachedString270() { return Cache[270] ?? DecodeString(270, 10047, 9); }
        public static string CachedString271() { return Cache[271] ?? DecodeString(271, 10056, 8); }
        public static string CachedString272() { return Cache[272] ?? DecodeString(272, 10064, 10); }
        /// <summary>
        /// Entries 273 to 326 are 3 to 5 bytes each, apart from entry 281, which is 9 bytes. In
        /// such a long run of tiny slices, a one-byte error in any length shifts the start of every
        /// following entry and garbles all of them, not only the one edited.
        /// </summary>
        public static string CachedString273() { return Cache[273] ?? DecodeString(273, 10074, 4); }
        public static string CachedString274() { return Cache[274] ?? DecodeString(274, 10078, 5); }
        public static string CachedString275() { return Cache[275] ?? DecodeString(275, 10083, 5); }
        public static string CachedString276() { return Cache[276] ?? DecodeString(276, 10088, 4); }
        public static string CachedString277() { return Cache[277] ?? DecodeString(277, 10092, 5); }
        public static string CachedString278() { return Cache[278] ?? DecodeString(278, 10097, 4); }
        public static string CachedString279() { return Cache[279] ?? DecodeString(279, 10101, 4); }
        public static string CachedString280() { return Cache[280] ?? DecodeString(280, 10105, 3); }
        public static string CachedString281() { return Cache[281] ?? DecodeString(281, 10108, 9); }
        public static string CachedString282() { return Cache[282] ?? DecodeString(282, 10117, 4); }
        public static string CachedString283() { return Cache[283] ?? DecodeString(283, 10121, 4); }
        /// <summary>
        /// 10125 + 4 = 10129. The run continues with 4- and 5-byte slices.
        /// </summary>
        public static string CachedString284() { return Cache[284] ?? DecodeString(284, 10125, 4); }
        public static string CachedString285() { return Cache[285] ?? DecodeString(285, 10129, 4); }
        public static string CachedString286() { return Cache[286] ?? DecodeString(286, 10133, 5); }
        public static string CachedString287() { return Cache[287] ?? DecodeString(287, 10138, 5); }
        public static string CachedString288() { return Cache[288] ?? DecodeString(288, 10143, 5); }
        public static string CachedString289() { return Cache[289] ?? DecodeString(289, 10148, 5); }
        public static string CachedString290() { return Cache[290] ?? DecodeString(290, 10153, 5); }
        public static string CachedString291() { return Cache[291] ?? DecodeString(291, 10158, 5); }
        public static string CachedString292() { return Cache[292] ?? DecodeString(292, 10163, 5); }
        public static string CachedString293() { return Cache[293] ?? DecodeString(293, 10168, 5); }
        public static string CachedString294() { return Cache[294] ?? DecodeString(294, 10173, 4); }
        public static string CachedString295() { return Cache[295] ?? DecodeString(295, 10177, 5); }
        public static string CachedString296() { return Cache[296] ?? DecodeString(296, 10182, 5); }
        public static string CachedString297() { return Cache[297] ?? DecodeString(297, 10187, 5); }
        public static string CachedString298() { return Cache[298] ?? DecodeString(298, 10192, 5); }
        public static string CachedString299() { return Cache[299] ?? DecodeString(299, 10197, 5); }
        /// <summary>
        /// 10202 + 5 = 10207. Each line in this stretch must still pass its own index even though
        /// the lengths repeat.
        /// </summary>
        public static string CachedString300() { return Cache[300] ?? DecodeString(300, 10202, 5); }
        public static string CachedString301() { return Cache[301] ?? DecodeString(301, 10207, 5); }
        public static string CachedString302() { return Cache[302] ?? DecodeString(302, 10212, 4); }
        public static string CachedString303() { return Cache[303] ?? DecodeString(303, 10216, 4); }
        public static string CachedString304() { return Cache[304] ?? DecodeString(304, 10220, 4); }
        public static string CachedString305() { return Cache[305] ?? DecodeString(305, 10224, 4); }
        public static string CachedString306() { return Cache[306] ?? DecodeString(306, 10228, 4); }
        public static string CachedString307() { return Cache[307] ?? DecodeString(307, 10232, 4); }
        public static string CachedString308() { return Cache[308] ?? DecodeString(308, 10236, 4); }
        public static string CachedString309() { return Cache[309] ?? DecodeString(309, 10240, 4); }
        public static string CachedString310() { return Cache[310] ?? DecodeString(310, 10244, 5); }
        public static string CachedString311() { return Cache[311] ?? DecodeString(311, 10249, 5); }
        public static string CachedString312() { return Cache[312] ?? DecodeString(312, 10254, 5); }
        /// <summary>
        /// 10254 + 5 = 10259. Entries 314 to 321 that follow are 4 bytes each.
        /// </summary>
        public static string CachedString313() { return Cache[313] ?? DecodeString(313, 10259, 5); }
        public static string CachedString314() { return Cache[314] ?? DecodeString(314, 10264, 4); }
        public static string CachedString315() { return Cache[315] ?? DecodeString(315, 10268, 4); }
        public static string CachedString316() { return Cache[316] ?? DecodeString(316, 10272, 4); }
        public static string CachedString317() { return Cache[317] ?? DecodeString(317, 10276, 4); }
        public static string CachedString318() { return Cache[318] ?? DecodeString(318, 10280, 4); }
        public static string CachedString319() { return Cache[319] ?? DecodeString(319, 10284, 4); }
        public static string CachedString320() { return Cache[320] ?? DecodeString(320, 10288, 4); }
        public static string CachedString321() { return Cache[321] ?? DecodeString(321, 10292, 4); }
        public static string CachedString322() { return Cache[322] ?? DecodeString(322, 10296, 5); }
        public static string CachedString323() { return Cache[323] ?? DecodeString(323, 10301, 4); }
        public static string CachedString324() { return Cache[324] ?? DecodeString(324, 10305, 5); }
        public static string CachedString325() { return Cache[325] ?? DecodeString(325, 10310, 4); }
        public static string CachedString326() { return Cache[326] ?? DecodeString(326, 10314, 4); }
        /// <summary>
        /// Entry 327 ends the run of tiny slices with 14 bytes, starting at 10318, which is 10314 +
        /// 4.
        /// </summary>
        public static string CachedString327() { return Cache[327] ?? DecodeString(327, 10318, 14); }
        public static string CachedString328() { return Cache[328] ?? DecodeString(328, 10332, 26); }
        /// <summary>
        /// 272 bytes from 10358 to 10629, the second-largest slice after entry 171. The next entry
        /// starts at 10630.
        /// </summary>
        public static string CachedString329() { return Cache[329] ?? DecodeString(329, 10358, 272); }
        public static string CachedString330() { return Cache[330] ?? DecodeString(330, 10630, 17); }
        public static string CachedString331() { return Cache[331] ?? DecodeString(331, 10647, 17); }
        public static string CachedString332() { return Cache[332] ?? DecodeString(332, 10664, 13); }
        public static string CachedString333() { return Cache[333] ?? DecodeString(333, 10677, 22); }
        public static string CachedString334() { return Cache[334] ?? DecodeString(334, 10699, 20); }
        public static string CachedString335() { return Cache[335] ?? DecodeString(335, 10719, 23); }
        public static string CachedString336() { return Cache[336] ?? DecodeString(336, 10742, 4); }
        public static string CachedString337() { return Cache[337] ?? DecodeString(337, 10746, 33); }
        public static string CachedString338() { return Cache[338] ?? DecodeString(338, 10779, 18); }
        /// <summary>
        /// A two-byte entry at 10797, which is 10779 + 18.
        /// </summary>
        public static string CachedString339() { return Cache[339] ?? DecodeString(339, 10797, 2); }
        public static string CachedString340() { return Cache[340] ?? DecodeString(340, 10799, 8); }
        public static string CachedString341() { return Cache[341] ?? DecodeString(341, 10807, 34); }
        public static string CachedString342() { return Cache[342] ?? DecodeString(342, 10841, 21); }
        public static string CachedString343() { return Cache[343] ?? DecodeString(343, 10862, 18); }
        public static string CachedString344() { return Cache[344] ?? DecodeString(344, 10880, 4); }
        /// <summary>
        /// 10880 + 4 = 10884. Entries 345 to 358 range from 4 to 27 bytes.
        /// </summary>
        public static string CachedString345() { return Cache[345] ?? DecodeString(345, 10884, 7); }
        public static string CachedString346() { return Cache[346] ?? DecodeString(346, 10891, 12); }
        public static string CachedString347() { return Cache[347] ?? DecodeString(347, 10903, 4); }
        public static string CachedString348() { return Cache[348] ?? DecodeString(348, 10907, 27); }
        public static string CachedString349() { return Cache[349] ?? DecodeString(349, 10934, 27); }
        public static string CachedString350() { return Cache[350] ?? DecodeString(350, 10961, 14); }
        public static string CachedString351() { return Cache[351] ?? DecodeString(351, 10975, 16); }
        public static string CachedString352() { return Cache[352] ?? DecodeString(352, 10991, 24); }
        public static string CachedString353() { return Cache[353] ?? DecodeString(353, 11015, 23); }
        public static string CachedString354() { return Cache[354] ?? DecodeString(354, 11038, 25); }
        public static string CachedString355() { return Cache[355] ?? DecodeString(355, 11063, 25); }
        public static string CachedString356() { return Cache[356] ?? DecodeString(356, 11088, 13); }
        public static string CachedString357() { return Cache[357] ?? DecodeString(357, 11101, 27); }
        public static string CachedString358() { return Cache[358] ?? DecodeString(358, 11128, 18); }
        /// <summary>
        /// A one-byte slice at 11146, covered by the single-byte note above. Entry 360 starts at
        /// 11147.
        /// </summary>
        public static string CachedString359() { return Cache[359] ?? DecodeString(359, 11146, 1); }
        public static string CachedString360() { return Cache[360] ?? DecodeString(360, 11147, 18); }
        public static string CachedString361() { return Cache[361] ?? DecodeString(361, 11165, 22); }
        public static string CachedString362() { return Cache[362] ?? DecodeString(362, 11187, 6); }
        public static string CachedString363() { return Cache[363] ?? DecodeString(363, 11193, 22); }
        public static string CachedString364() { return Cache[364] ?? DecodeString(364, 11215, 15); }
        public static string CachedString365() { return Cache[365] ?? DecodeString(365, 11230, 22); }
        public static string CachedString366() { return Cache[366] ?? DecodeString(366, 11252, 6); }
        public static string CachedString367() { return Cache[367] ?? DecodeString(367, 11258, 15); }
        /// <summary>
        /// 11258 + 15 = 11273. Entries 368 to 373 finish the table.
        /// </summary>
        public static string CachedString368() { return Cache[368] ?? DecodeString(368, 11273, 23); }
        public static string CachedString369() { return Cache[369] ?? DecodeString(369, 11296, 6); }
        public static string CachedString370() { return Cache[370] ?? DecodeString(370, 11302, 9); }
        public static string CachedString371() { return Cache[371] ?? DecodeString(371, 11311, 7); }
        public static string CachedString372() { return Cache[372] ?? DecodeString(372, 11318, 13); }
        /// <summary>
        /// This is the last entry: 24 bytes starting at 11331. The table therefore ends at byte
        /// 11355, and EncodedBlob needs at least that many bytes. Cache slot 373 is the highest
        /// slot read, which is why Cache needs 374 slots. Adding an entry means appending its bytes
        /// at 11355, giving Cache a slot 374, and writing an accessor that passes index 374 and
        /// offset 11355.
        /// </summary>
        public static string CachedString373() { return Cache[373] ?? DecodeString(373, 11331, 24); }
    }
}
