/*
 * Numbered string accessors, GetString748 through GetString1041, each return the entry already
 * held at its own index in Cache. Only when that entry is null do they return whatever
 * DecodeString produces instead. Every call passes DecodeString three integers: the index just
 * read from Cache, a second number and a third number. The second numbers chain end to end: each
 * equals the previous method's second plus third. The chain starts at 24802 for index 748 and
 * finishes at 45563 + 20 = 45583 after index 1041.
 */
namespace App.Text
{
    internal partial class ResourceStrings
    {
        /// <summary>
        /// Index 748 opens the chain with the lowest second argument, 24802, and the smallest third
        /// argument, 1, so 24802 + 1 = 24803 is exactly the second argument that GetString749 uses.
        /// </summary>
        public static string GetString748()
        {
            // The null-coalescing operator evaluates Cache[748] once; a non-null entry is returned
            // as is and DecodeString is never called, while a null entry passes 748, 24802 and 1
            // to DecodeString, whose result goes straight back to the caller, even if that result
            // is itself null.
            return Cache[748] ?? DecodeString(748, 24802, 1);
        }

        /// <summary>
        /// GetString749 starts at the 24803 where 748 ends and adds its third argument 4, giving
        /// 24807 for the next method; any accessor's second argument can be rebuilt this way from
        /// the one before it.
        /// </summary>
        public static string GetString749()
        {
            return Cache[749] ?? DecodeString(749, 24803, 4);
        }

        /// <summary>
        /// The first three-digit third argument in the chain: 24807 + 201 = 25008, which is the
        /// second argument of GetString751.
        /// </summary>
        public static string GetString750()
        {
            return Cache[750] ?? DecodeString(750, 24807, 201);
        }

        public static string GetString751()
        {
            return Cache[751] ?? DecodeString(751, 25008, 80);
        }

        /// <summary>
        /// The number 752 appears three times, in the method name, as the Cache index and as
        /// DecodeString's first argument; every method here keeps all three equal, so a copied
        /// method must update all of them together.
        /// </summary>
        public static string GetString752()
        {
            return Cache[752] ?? DecodeString(752, 25088, 178);
        }

        public static string GetString753()
        {
            return Cache[753] ?? DecodeString(753, 25266, 113);
        }

        public static string GetString754()
        {
            return Cache[754] ?? DecodeString(754, 25379, 52);
        }

        public static string GetString755()
        {
            return Cache[755] ?? DecodeString(755, 25431, 14);
        }

        public static string GetString756()
        {
            return Cache[756] ?? DecodeString(756, 25445, 18);
        }

        public static string GetString757()
        {
            return Cache[757] ?? DecodeString(757, 25463, 82);
        }

        public static string GetString758()
        {
            return Cache[758] ?? DecodeString(758, 25545, 27);
        }

        /// <summary>
        /// 25572 + 218 = 25790, the second argument of GetString760, so this entry accounts for 218
        /// of the 20781 units that the whole chain spans.
        /// </summary>
        public static string GetString759()
        {
            return Cache[759] ?? DecodeString(759, 25572, 218);
        }

        public static string GetString760()
        {
            return Cache[760] ?? DecodeString(760, 25790, 36);
        }

        public static string GetString761()
        {
            return Cache[761] ?? DecodeString(761, 25826, 19);
        }

        public static string GetString762()
        {
            return Cache[762] ?? DecodeString(762, 25845, 124);
        }

        public static string GetString763()
        {
            return Cache[763] ?? DecodeString(763, 25969, 11);
        }

        public static string GetString764()
        {
            return Cache[764] ?? DecodeString(764, 25980, 55);
        }

        public static string GetString765()
        {
            return Cache[765] ?? DecodeString(765, 26035, 28);
        }

        public static string GetString766()
        {
            return Cache[766] ?? DecodeString(766, 26063, 18);
        }

        public static string GetString767()
        {
            return Cache[767] ?? DecodeString(767, 26081, 52);
        }

        public static string GetString768()
        {
            return Cache[768] ?? DecodeString(768, 26133, 36);
        }

        public static string GetString769()
        {
            return Cache[769] ?? DecodeString(769, 26169, 23);
        }

        public static string GetString770()
        {
            return Cache[770] ?? DecodeString(770, 26192, 41);
        }

        /// <summary>
        /// The third argument 293 is the largest so far in the chain; 26233 + 293 = 26526 hands
        /// over to GetString772.
        /// </summary>
        public static string GetString771()
        {
            return Cache[771] ?? DecodeString(771, 26233, 293);
        }

        public static string GetString772()
        {
            return Cache[772] ?? DecodeString(772, 26526, 34);
        }

        public static string GetString773()
        {
            return Cache[773] ?? DecodeString(773, 26560, 21);
        }

        public static string GetString774()
        {
            return Cache[774] ?? DecodeString(774, 26581, 22);
        }

        public static string GetString775()
        {
            return Cache[775] ?? DecodeString(775, 26603, 119);
        }

        public static string GetString776()
        {
            return Cache[776] ?? DecodeString(776, 26722, 18);
        }

        public static string GetString777()
        {
            return Cache[777] ?? DecodeString(777, 26740, 36);
        }

        /// <summary>
        /// GetString778 and GetString779 both pass 23 as their third argument, yet their second
        /// arguments still differ by exactly that 23 (26776 then 26799), so equal third numbers
        /// never repeat a second number.
        /// </summary>
        public static string GetString778()
        {
            return Cache[778] ?? DecodeString(778, 26776, 23);
        }

        public static string GetString779()
        {
            // 26799 + 23 = 26822, which GetString780 takes as its second argument, keeping the run
            // without gaps or overlap.
            return Cache[779] ?? DecodeString(779, 26799, 23);
        }

        public static string GetString780()
        {
            return Cache[780] ?? DecodeString(780, 26822, 24);
        }

        public static string GetString781()
        {
            return Cache[781] ?? DecodeString(781, 26846, 49);
        }

        public static string GetString782()
        {
            return Cache[782] ?? DecodeString(782, 26895, 58);
        }

        public static string GetString783()
        {
            return Cache[783] ?? DecodeString(783, 26953, 40);
        }

        public static string GetString784()
        {
            return Cache[784] ?? DecodeString(784, 26993, 60);
        }

        /// <summary>
        /// 27053 + 129 = 27182 feeds GetString786; a changed third argument here would leave a gap
        /// or an overlap of the same size against every later method unless all later second
        /// arguments moved with it.
        /// </summary>
        public static string GetString785()
        {
            return Cache[785] ?? DecodeString(785, 27053, 129);
        }

        public static string GetString786()
        {
            return Cache[786] ?? DecodeString(786, 27182, 19);
        }

        public static string GetString787()
        {
            return Cache[787] ?? DecodeString(787, 27201, 120);
        }

        public static string GetString788()
        {
            return Cache[788] ?? DecodeString(788, 27321, 33);
        }

        /// <summary>
        /// 27354 + 182 = 27536, the second argument of GetString790.
        /// </summary>
        public static string GetString789()
        {
            return Cache[789] ?? DecodeString(789, 27354, 182);
        }

        public static string GetString790()
        {
            return Cache[790] ?? DecodeString(790, 27536, 42);
        }

        public static string GetString791()
        {
            return Cache[791] ?? DecodeString(791, 27578, 14);
        }

        public static string GetString792()
        {
            return Cache[792] ?? DecodeString(792, 27592, 32);
        }

        public static string GetString793()
        {
            return Cache[793] ?? DecodeString(793, 27624, 41);
        }

        public static string GetString794()
        {
            return Cache[794] ?? DecodeString(794, 27665, 25);
        }

        public static string GetString795()
        {
            return Cache[795] ?? DecodeString(795, 27690, 105);
        }

        public static string GetString796()
        {
            return Cache[796] ?? DecodeString(796, 27795, 30);
        }

        public static string GetString797()
        {
            return Cache[797] ?? DecodeString(797, 27825, 59);
        }

        public static string GetString798()
        {
            return Cache[798] ?? DecodeString(798, 27884, 63);
        }

        public static string GetString799()
        {
            return Cache[799] ?? DecodeString(799, 27947, 26);
        }

        /// <summary>
        /// 27973 + 127 = 28100 becomes the second argument of GetString801.
        /// </summary>
        public static string GetString800()
        {
            return Cache[800] ?? DecodeString(800, 27973, 127);
        }

        public static string GetString801()
        {
            return Cache[801] ?? DecodeString(801, 28100, 50);
        }

        public static string GetString802()
        {
            return Cache[802] ?? DecodeString(802, 28150, 96);
        }

        public static string GetString803()
        {
            return Cache[803] ?? DecodeString(803, 28246, 41);
        }

        public static string GetString804()
        {
            return Cache[804] ?? DecodeString(804, 28287, 32);
        }

        /// <summary>
        /// Two long entries sit back to back: 28319 + 200 = 28519 for this method, then 28519 + 235
        /// = 28754 for GetString806.
        /// </summary>
        public static string GetString805()
        {
            return Cache[805] ?? DecodeString(805, 28319, 200);
        }

        public static string GetString806()
        {
            return Cache[806] ?? DecodeString(806, 28519, 235);
        }

        public static string GetString807()
        {
            return Cache[807] ?? DecodeString(807, 28754, 42);
        }

        /// <summary>
        /// 28796 + 161 = 28957, the second argument of GetString809.
        /// </summary>
        public static string GetString808()
        {
            return Cache[808] ?? DecodeString(808, 28796, 161);
        }

        public static string GetString809()
        {
            return Cache[809] ?? DecodeString(809, 28957, 45);
        }

        public static string GetString810()
        {
            return Cache[810] ?? DecodeString(810, 29002, 74);
        }

        public static string GetString811()
        {
            return Cache[811] ?? DecodeString(811, 29076, 47);
        }

        public static string GetString812()
        {
            return Cache[812] ?? DecodeString(812, 29123, 26);
        }

        public static string GetString813()
        {
            return Cache[813] ?? DecodeString(813, 29149, 126);
        }

        public static string GetString814()
        {
            return Cache[814] ?? DecodeString(814, 29275, 22);
        }

        public static string GetString815()
        {
            return Cache[815] ?? DecodeString(815, 29297, 62);
        }

        public static string GetString816()
        {
            return Cache[816] ?? DecodeString(816, 29359, 31);
        }

        public static string GetString817()
        {
            return Cache[817] ?? DecodeString(817, 29390, 53);
        }

        public static string GetString818()
        {
            return Cache[818] ?? DecodeString(818, 29443, 46);
        }

        public static string GetString819()
        {
            return Cache[819] ?? DecodeString(819, 29489, 96);
        }

        public static string GetString820()
        {
            return Cache[820] ?? DecodeString(820, 29585, 38);
        }

        public static string GetString821()
        {
            return Cache[821] ?? DecodeString(821, 29623, 42);
        }

        public static string GetString822()
        {
            return Cache[822] ?? DecodeString(822, 29665, 48);
        }

        /// <summary>
        /// GetString823 and GetString824 again share a third argument, 41, and step from 29713 to
        /// 29754 to 29795.
        /// </summary>
        public static string GetString823()
        {
            return Cache[823] ?? DecodeString(823, 29713, 41);
        }

        public static string GetString824()
        {
            return Cache[824] ?? DecodeString(824, 29754, 41);
        }

        public static string GetString825()
        {
            return Cache[825] ?? DecodeString(825, 29795, 62);
        }

        public static string GetString826()
        {
            return Cache[826] ?? DecodeString(826, 29857, 18);
        }

        public static string GetString827()
        {
            return Cache[827] ?? DecodeString(827, 29875, 106);
        }

        /// <summary>
        /// A short entry: 29981 + 7 = 29988, the next method's second argument.
        /// </summary>
        public static string GetString828()
        {
            return Cache[828] ?? DecodeString(828, 29981, 7);
        }

        public static string GetString829()
        {
            return Cache[829] ?? DecodeString(829, 29988, 44);
        }

        public static string GetString830()
        {
            return Cache[830] ?? DecodeString(830, 30032, 51);
        }

        public static string GetString831()
        {
            return Cache[831] ?? DecodeString(831, 30083, 116);
        }

        public static string GetString832()
        {
            return Cache[832] ?? DecodeString(832, 30199, 10);
        }

        /// <summary>
        /// 30209 + 176 = 30385 hands over to GetString834.
        /// </summary>
        public static string GetString833()
        {
            return Cache[833] ?? DecodeString(833, 30209, 176);
        }

        public static string GetString834()
        {
            return Cache[834] ?? DecodeString(834, 30385, 46);
        }

        public static string GetString835()
        {
            return Cache[835] ?? DecodeString(835, 30431, 51);
        }

        public static string GetString836()
        {
            return Cache[836] ?? DecodeString(836, 30482, 27);
        }

        public static string GetString837()
        {
            return Cache[837] ?? DecodeString(837, 30509, 36);
        }

        /// <summary>
        /// The third argument 419 is the largest up to this point in the chain.
        /// </summary>
        public static string GetString838()
        {
            // When Cache[838] is null, DecodeString receives 838, 30545 and 419; 30545 + 419 =
            // 30964 is where GetString839 begins.
            return Cache[838] ?? DecodeString(838, 30545, 419);
        }

        public static string GetString839()
        {
            return Cache[839] ?? DecodeString(839, 30964, 14);
        }

        public static string GetString840()
        {
            return Cache[840] ?? DecodeString(840, 30978, 32);
        }

        public static string GetString841()
        {
            return Cache[841] ?? DecodeString(841, 31010, 11);
        }

        /// <summary>
        /// 31021 + 5 = 31026, one of the shortest steps in the chain.
        /// </summary>
        public static string GetString842()
        {
            return Cache[842] ?? DecodeString(842, 31021, 5);
        }

        public static string GetString843()
        {
            return Cache[843] ?? DecodeString(843, 31026, 59);
        }

        public static string GetString844()
        {
            return Cache[844] ?? DecodeString(844, 31085, 8);
        }

        /// <summary>
        /// The largest third argument of all the methods shown, 1240, roughly six percent of the
        /// 20781-unit span.
        /// </summary>
        public static string GetString845()
        {
            // 31093 + 1240 = 32333, the second argument of GetString846; as with every accessor,
            // DecodeString runs only when Cache[845] holds null.
            return Cache[845] ?? DecodeString(845, 31093, 1240);
        }

        public static string GetString846()
        {
            return Cache[846] ?? DecodeString(846, 32333, 28);
        }

        public static string GetString847()
        {
            return Cache[847] ?? DecodeString(847, 32361, 74);
        }

        public static string GetString848()
        {
            return Cache[848] ?? DecodeString(848, 32435, 79);
        }

        /// <summary>
        /// 32514 + 213 = 32727 feeds GetString850.
        /// </summary>
        public static string GetString849()
        {
            return Cache[849] ?? DecodeString(849, 32514, 213);
        }

        public static string GetString850()
        {
            return Cache[850] ?? DecodeString(850, 32727, 115);
        }

        public static string GetString851()
        {
            return Cache[851] ?? DecodeString(851, 32842, 8);
        }

        public static string GetString852()
        {
            return Cache[852] ?? DecodeString(852, 32850, 51);
        }

        /// <summary>
        /// 32901 + 171 = 33072, the second argument of GetString854.
        /// </summary>
        public static string GetString853()
        {
            return Cache[853] ?? DecodeString(853, 32901, 171);
        }

        public static string GetString854()
        {
            return Cache[854] ?? DecodeString(854, 33072, 47);
        }

        public static string GetString855()
        {
            return Cache[855] ?? DecodeString(855, 33119, 124);
        }

        public static string GetString856()
        {
            return Cache[856] ?? DecodeString(856, 33243, 51);
        }

        public static string GetString857()
        {
            return Cache[857] ?? DecodeString(857, 33294, 91);
        }

        public static string GetString858()
        {
            return Cache[858] ?? DecodeString(858, 33385, 42);
        }

        public static string GetString859()
        {
            return Cache[859] ?? DecodeString(859, 33427, 20);
        }

        public static string GetString860()
        {
            return Cache[860] ?? DecodeString(860, 33447, 38);
        }

        public static string GetString861()
        {
            return Cache[861] ?? DecodeString(861, 33485, 19);
        }

        /// <summary>
        /// 33504 + 131 = 33635 hands over to GetString863.
        /// </summary>
        public static string GetString862()
        {
            return Cache[862] ?? DecodeString(862, 33504, 131);
        }

        public static string GetString863()
        {
            return Cache[863] ?? DecodeString(863, 33635, 14);
        }

        public static string GetString864()
        {
            return Cache[864] ?? DecodeString(864, 33649, 27);
        }

        public static string GetString865()
        {
            return Cache[865] ?? DecodeString(865, 33676, 52);
        }

        public static string GetString866()
        {
            return Cache[866] ?? DecodeString(866, 33728, 36);
        }

        /// <summary>
        /// Two of the smallest steps follow each other: 33764 + 3 = 33767 here, and 33767 + 4 =
        /// 33771 for GetString868.
        /// </summary>
        public static string GetString867()
        {
            return Cache[867] ?? DecodeString(867, 33764, 3);
        }

        public static string GetString868()
        {
            return Cache[868] ?? DecodeString(868, 33767, 4);
        }

        public static string GetString869()
        {
            return Cache[869] ?? DecodeString(869, 33771, 11);
        }

        public static string GetString870()
        {
            return Cache[870] ?? DecodeString(870, 33782, 144);
        }

        public static string GetString871()
        {
            return Cache[871] ?? DecodeString(871, 33926, 49);
        }

        /// <summary>
        /// 33975 + 203 = 34178, the second argument of GetString873.
        /// </summary>
        public static string GetString872()
        {
            return Cache[872] ?? DecodeString(872, 33975, 203);
        }

        public static string GetString873()
        {
            return Cache[873] ?? DecodeString(873, 34178, 16);
        }

        public static string GetString874()
        {
            return Cache[874] ?? DecodeString(874, 34194, 132);
        }

        public static string GetString875()
        {
            return Cache[875] ?? DecodeString(875, 34326, 36);
        }

        public static string GetString876()
        {
            return Cache[876] ?? DecodeString(876, 34362, 113);
        }

        public static string GetString877()
        {
            return Cache[877] ?? DecodeString(877, 34475, 84);
        }

        /// <summary>
        /// 34559 + 6 = 34565, where GetString879 starts.
        /// </summary>
        public static string GetString878()
        {
            return Cache[878] ?? DecodeString(878, 34559, 6);
        }

        /// <summary>
        /// The third argument 2 is the second smallest in the chain, after the 1 passed by
        /// GetString748; 34565 + 2 = 34567.
        /// </summary>
        public static string GetString879()
        {
            return Cache[879] ?? DecodeString(879, 34565, 2);
        }

        public static string GetString880()
        {
            return Cache[880] ?? DecodeString(880, 34567, 23);
        }

        public static string GetString881()
        {
            return Cache[881] ?? DecodeString(881, 34590, 62);
        }

        public static string GetString882()
        {
            return Cache[882] ?? DecodeString(882, 34652, 121);
        }

        public static string GetString883()
        {
            return Cache[883] ?? DecodeString(883, 34773, 15);
        }

        public static string GetString884()
        {
            return Cache[884] ?? DecodeString(884, 34788, 11);
        }

        /// <summary>
        /// 34799 + 4 = 34803, the second argument of GetString886.
        /// </summary>
        public static string GetString885()
        {
            return Cache[885] ?? DecodeString(885, 34799, 4);
        }

        public static string GetString886()
        {
            return Cache[886] ?? DecodeString(886, 34803, 17);
        }

        public static string GetString887()
        {
            return Cache[887] ?? DecodeString(887, 34820, 6);
        }

        public static string GetString888()
        {
            return Cache[888] ?? DecodeString(888, 34826, 18);
        }

        public static string GetString889()
        {
            return Cache[889] ?? DecodeString(889, 34844, 21);
        }

        public static string GetString890()
        {
            return Cache[890] ?? DecodeString(890, 34865, 105);
        }

        public static string GetString891()
        {
            return Cache[891] ?? DecodeString(891, 34970, 58);
        }

        public static string GetString892()
        {
            return Cache[892] ?? DecodeString(892, 35028, 23);
        }

        public static string GetString893()
        {
            return Cache[893] ?? DecodeString(893, 35051, 75);
        }

        public static string GetString894()
        {
            return Cache[894] ?? DecodeString(894, 35126, 20);
        }

        public static string GetString895()
        {
            return Cache[895] ?? DecodeString(895, 35146, 51);
        }

        /// <summary>
        /// 35197 + 170 = 35367 feeds GetString897.
        /// </summary>
        public static string GetString896()
        {
            return Cache[896] ?? DecodeString(896, 35197, 170);
        }

        public static string GetString897()
        {
            return Cache[897] ?? DecodeString(897, 35367, 120);
        }

        /// <summary>
        /// 35487 + 209 = 35696, the second argument of GetString899.
        /// </summary>
        public static string GetString898()
        {
            return Cache[898] ?? DecodeString(898, 35487, 209);
        }

        public static string GetString899()
        {
            return Cache[899] ?? DecodeString(899, 35696, 52);
        }

        public static string GetString900()
        {
            return Cache[900] ?? DecodeString(900, 35748, 75);
        }

        public static string GetString901()
        {
            return Cache[901] ?? DecodeString(901, 35823, 57);
        }

        /// <summary>
        /// 35880 + 5 = 35885; a short step like this lands the same way as a long one, as the next
        /// method's second argument.
        /// </summary>
        public static string GetString902()
        {
            return Cache[902] ?? DecodeString(902, 35880, 5);
        }

        public static string GetString903()
        {
            return Cache[903] ?? DecodeString(903, 35885, 10);
        }

        public static string GetString904()
        {
            return Cache[904] ?? DecodeString(904, 35895, 17);
        }

        public static string GetString905()
        {
            return Cache[905] ?? DecodeString(905, 35912, 56);
        }

        public static string GetString906()
        {
            return Cache[906] ?? DecodeString(906, 35968, 15);
        }

        /// <summary>
        /// 35983 + 7 = 35990, taken by GetString908.
        /// </summary>
        public static string GetString907()
        {
            return Cache[907] ?? DecodeString(907, 35983, 7);
        }

        public static string GetString908()
        {
            return Cache[908] ?? DecodeString(908, 35990, 25);
        }

        public static string GetString909()
        {
            return Cache[909] ?? DecodeString(909, 36015, 20);
        }

        public static string GetString910()
        {
            return Cache[910] ?? DecodeString(910, 36035, 118);
        }

        public static string GetString911()
        {
            return Cache[911] ?? DecodeString(911, 36153, 25);
        }

        public static string GetString912()
        {
            return Cache[912] ?? DecodeString(912, 36178, 19);
        }

        public static string GetString913()
        {
            return Cache[913] ?? DecodeString(913, 36197, 54);
        }

        /// <summary>
        /// 36251 + 179 = 36430 hands over to GetString915.
        /// </summary>
        public static string GetString914()
        {
            return Cache[914] ?? DecodeString(914, 36251, 179);
        }

        public static string GetString915()
        {
            return Cache[915] ?? DecodeString(915, 36430, 33);
        }

        public static string GetString916()
        {
            return Cache[916] ?? DecodeString(916, 36463, 79);
        }

        /// <summary>
        /// The second largest third argument in the chain, 934, after the 1240 of GetString845.
        /// </summary>
        public static string GetString917()
        {
            // 36542 + 934 = 37476, the second argument of GetString918.
            return Cache[917] ?? DecodeString(917, 36542, 934);
        }

        public static string GetString918()
        {
            return Cache[918] ?? DecodeString(918, 37476, 35);
        }

        public static string GetString919()
        {
            return Cache[919] ?? DecodeString(919, 37511, 98);
        }

        /// <summary>
        /// 37609 + 531 = 38140, the second argument of GetString921.
        /// </summary>
        public static string GetString920()
        {
            return Cache[920] ?? DecodeString(920, 37609, 531);
        }

        public static string GetString921()
        {
            return Cache[921] ?? DecodeString(921, 38140, 32);
        }

        public static string GetString922()
        {
            return Cache[922] ?? DecodeString(922, 38172, 74);
        }

        /// <summary>
        /// 38246 + 362 = 38608 feeds GetString924.
        /// </summary>
        public static string GetString923()
        {
            return Cache[923] ?? DecodeString(923, 38246, 362);
        }

        public static string GetString924()
        {
            return Cache[924] ?? DecodeString(924, 38608, 20);
        }

        public static string GetString925()
        {
            return Cache[925] ?? DecodeString(925, 38628, 71);
        }

        public static string GetString926()
        {
            return Cache[926] ?? DecodeString(926, 38699, 96);
        }

        public static string GetString927()
        {
            return Cache[927] ?? DecodeString(927, 38795, 88);
        }

        public static string GetString928()
        {
            return Cache[928] ?? DecodeString(928, 38883, 17);
        }

        public static string GetString929()
        {
            return Cache[929] ?? DecodeString(929, 38900, 50);
        }

        /// <summary>
        /// GetString930 and GetString931 share 18 as their third argument, stepping 38950 to 38968
        /// to 38986.
        /// </summary>
        public static string GetString930()
        {
            return Cache[930] ?? DecodeString(930, 38950, 18);
        }

        public static string GetString931()
        {
            return Cache[931] ?? DecodeString(931, 38968, 18);
        }

        public static string GetString932()
        {
            return Cache[932] ?? DecodeString(932, 38986, 15);
        }

        public static string GetString933()
        {
            return Cache[933] ?? DecodeString(933, 39001, 18);
        }

        public static string GetString934()
        {
            return Cache[934] ?? DecodeString(934, 39019, 30);
        }

        public static string GetString935()
        {
            return Cache[935] ?? DecodeString(935, 39049, 105);
        }

        /// <summary>
        /// 39154 + 222 = 39376, the second argument of GetString937.
        /// </summary>
        public static string GetString936()
        {
            return Cache[936] ?? DecodeString(936, 39154, 222);
        }

        public static string GetString937()
        {
            return Cache[937] ?? DecodeString(937, 39376, 24);
        }

        public static string GetString938()
        {
            return Cache[938] ?? DecodeString(938, 39400, 63);
        }

        public static string GetString939()
        {
            return Cache[939] ?? DecodeString(939, 39463, 24);
        }

        public static string GetString940()
        {
            return Cache[940] ?? DecodeString(940, 39487, 20);
        }

        public static string GetString941()
        {
            return Cache[941] ?? DecodeString(941, 39507, 82);
        }

        public static string GetString942()
        {
            return Cache[942] ?? DecodeString(942, 39589, 25);
        }

        public static string GetString943()
        {
            return Cache[943] ?? DecodeString(943, 39614, 74);
        }

        public static string GetString944()
        {
            return Cache[944] ?? DecodeString(944, 39688, 23);
        }

        public static string GetString945()
        {
            return Cache[945] ?? DecodeString(945, 39711, 31);
        }

        /// <summary>
        /// 39742 + 167 = 39909 hands over to GetString947.
        /// </summary>
        public static string GetString946()
        {
            return Cache[946] ?? DecodeString(946, 39742, 167);
        }

        public static string GetString947()
        {
            return Cache[947] ?? DecodeString(947, 39909, 39);
        }

        public static string GetString948()
        {
            return Cache[948] ?? DecodeString(948, 39948, 23);
        }

        public static string GetString949()
        {
            return Cache[949] ?? DecodeString(949, 39971, 18);
        }

        public static string GetString950()
        {
            return Cache[950] ?? DecodeString(950, 39989, 107);
        }

        public static string GetString951()
        {
            return Cache[951] ?? DecodeString(951, 40096, 12);
        }

        public static string GetString952()
        {
            return Cache[952] ?? DecodeString(952, 40108, 18);
        }

        public static string GetString953()
        {
            return Cache[953] ?? DecodeString(953, 40126, 16);
        }

        public static string GetString954()
        {
            return Cache[954] ?? DecodeString(954, 40142, 17);
        }

        public static string GetString955()
        {
            return Cache[955] ?? DecodeString(955, 40159, 58);
        }

        public static string GetString956()
        {
            return Cache[956] ?? DecodeString(956, 40217, 11);
        }

        public static string GetString957()
        {
            return Cache[957] ?? DecodeString(957, 40228, 19);
        }

        /// <summary>
        /// 40247 + 389 = 40636, where GetString959 starts.
        /// </summary>
        public static string GetString958()
        {
            return Cache[958] ?? DecodeString(958, 40247, 389);
        }

        public static string GetString959()
        {
            return Cache[959] ?? DecodeString(959, 40636, 111);
        }

        public static string GetString960()
        {
            return Cache[960] ?? DecodeString(960, 40747, 79);
        }

        public static string GetString961()
        {
            return Cache[961] ?? DecodeString(961, 40826, 19);
        }

        public static string GetString962()
        {
            return Cache[962] ?? DecodeString(962, 40845, 32);
        }

        public static string GetString963()
        {
            return Cache[963] ?? DecodeString(963, 40877, 50);
        }

        public static string GetString964()
        {
            return Cache[964] ?? DecodeString(964, 40927, 11);
        }

        public static string GetString965()
        {
            return Cache[965] ?? DecodeString(965, 40938, 33);
        }

        /// <summary>
        /// 40971 + 112 = 41083, the second argument of GetString967.
        /// </summary>
        public static string GetString966()
        {
            return Cache[966] ?? DecodeString(966, 40971, 112);
        }

        public static string GetString967()
        {
            return Cache[967] ?? DecodeString(967, 41083, 12);
        }

        public static string GetString968()
        {
            return Cache[968] ?? DecodeString(968, 41095, 21);
        }

        public static string GetString969()
        {
            return Cache[969] ?? DecodeString(969, 41116, 21);
        }

        public static string GetString970()
        {
            return Cache[970] ?? DecodeString(970, 41137, 59);
        }

        public static string GetString971()
        {
            return Cache[971] ?? DecodeString(971, 41196, 79);
        }

        public static string GetString972()
        {
            return Cache[972] ?? DecodeString(972, 41275, 38);
        }

        public static string GetString973()
        {
            return Cache[973] ?? DecodeString(973, 41313, 76);
        }

        public static string GetString974()
        {
            return Cache[974] ?? DecodeString(974, 41389, 45);
        }

        public static string GetString975()
        {
            return Cache[975] ?? DecodeString(975, 41434, 34);
        }

        /// <summary>
        /// 41468 + 123 = 41591 feeds GetString977.
        /// </summary>
        public static string GetString976()
        {
            return Cache[976] ?? DecodeString(976, 41468, 123);
        }

        public static string GetString977()
        {
            return Cache[977] ?? DecodeString(977, 41591, 17);
        }

        public static string GetString978()
        {
            return Cache[978] ?? DecodeString(978, 41608, 47);
        }

        public static string GetString979()
        {
            return Cache[979] ?? DecodeString(979, 41655, 26);
        }

        public static string GetString980()
        {
            return Cache[980] ?? DecodeString(980, 41681, 44);
        }

        public static string GetString981()
        {
            return Cache[981] ?? DecodeString(981, 41725, 98);
        }

        public static string GetString982()
        {
            return Cache[982] ?? DecodeString(982, 41823, 42);
        }

        public static string GetString983()
        {
            return Cache[983] ?? DecodeString(983, 41865, 32);
        }

        /// <summary>
        /// 41897 + 130 = 42027, the second argument of GetString985.
        /// </summary>
        public static string GetString984()
        {
            return Cache[984] ?? DecodeString(984, 41897, 130);
        }

        public static string GetString985()
        {
            return Cache[985] ?? DecodeString(985, 42027, 21);
        }

        /// <summary>
        /// The third largest third argument, 592; 42048 + 592 = 42640 hands over to GetString987.
        /// </summary>
        public static string GetString986()
        {
            return Cache[986] ?? DecodeString(986, 42048, 592);
        }

        public static string GetString987()
        {
            return Cache[987] ?? DecodeString(987, 42640, 33);
        }

        public static string GetString988()
        {
            return Cache[988] ?? DecodeString(988, 42673, 29);
        }

        public static string GetString989()
        {
            return Cache[989] ?? DecodeString(989, 42702, 108);
        }

        public static string GetString990()
        {
            return Cache[990] ?? DecodeString(990, 42810, 33);
        }

        public static string GetString991()
        {
            return Cache[991] ?? DecodeString(991, 42843, 17);
        }

        public static string GetString992()
        {
            return Cache[992] ?? DecodeString(992, 42860, 17);
        }

        public static string GetString993()
        {
            return Cache[993] ?? DecodeString(993, 42877, 41);
        }

        public static string GetString994()
        {
            return Cache[994] ?? DecodeString(994, 42918, 61);
        }

        /// <summary>
        /// 42979 + 132 = 43111, the second argument of GetString996.
        /// </summary>
        public static string GetString995()
        {
            return Cache[995] ?? DecodeString(995, 42979, 132);
        }

        public static string GetString996()
        {
            return Cache[996] ?? DecodeString(996, 43111, 24);
        }

        public static string GetString997()
        {
            return Cache[997] ?? DecodeString(997, 43135, 30);
        }

        public static string GetString998()
        {
            return Cache[998] ?? DecodeString(998, 43165, 76);
        }

        /// <summary>
        /// The last three-digit index; 43241 + 41 = 43282 is where GetString1000 begins.
        /// </summary>
        public static string GetString999()
        {
            return Cache[999] ?? DecodeString(999, 43241, 41);
        }

        /// <summary>
        /// The name suffix and index grow to four digits from here, but the call keeps the same
        /// three-argument form.
        /// </summary>
        public static string GetString1000()
        {
            // Cache[1000] is read first; only a null entry leads to DecodeString(1000, 43282, 96),
            // and 43282 + 96 = 43378 feeds GetString1001.
            return Cache[1000] ?? DecodeString(1000, 43282, 96);
        }

        public static string GetString1001()
        {
            return Cache[1001] ?? DecodeString(1001, 43378, 46);
        }

        public static string GetString1002()
        {
            return Cache[1002] ?? DecodeString(1002, 43424, 12);
        }

        public static string GetString1003()
        {
            return Cache[1003] ?? DecodeString(1003, 43436, 49);
        }

        /// <summary>
        /// 43485 + 140 = 43625, the second argument of GetString1005.
        /// </summary>
        public static string GetString1004()
        {
            return Cache[1004] ?? DecodeString(1004, 43485, 140);
        }

        public static string GetString1005()
        {
            return Cache[1005] ?? DecodeString(1005, 43625, 24);
        }

        public static string GetString1006()
        {
            return Cache[1006] ?? DecodeString(1006, 43649, 54);
        }

        public static string GetString1007()
        {
            return Cache[1007] ?? DecodeString(1007, 43703, 52);
        }

        public static string GetString1008()
        {
            return Cache[1008] ?? DecodeString(1008, 43755, 32);
        }

        public static string GetString1009()
        {
            return Cache[1009] ?? DecodeString(1009, 43787, 69);
        }

        public static string GetString1010()
        {
            return Cache[1010] ?? DecodeString(1010, 43856, 31);
        }

        public static string GetString1011()
        {
            return Cache[1011] ?? DecodeString(1011, 43887, 21);
        }

        public static string GetString1012()
        {
            return Cache[1012] ?? DecodeString(1012, 43908, 61);
        }

        public static string GetString1013()
        {
            return Cache[1013] ?? DecodeString(1013, 43969, 55);
        }

        public static string GetString1014()
        {
            return Cache[1014] ?? DecodeString(1014, 44024, 30);
        }

        public static string GetString1015()
        {
            return Cache[1015] ?? DecodeString(1015, 44054, 54);
        }

        public static string GetString1016()
        {
            return Cache[1016] ?? DecodeString(1016, 44108, 52);
        }

        public static string GetString1017()
        {
            return Cache[1017] ?? DecodeString(1017, 44160, 45);
        }

        public static string GetString1018()
        {
            return Cache[1018] ?? DecodeString(1018, 44205, 24);
        }

        public static string GetString1019()
        {
            return Cache[1019] ?? DecodeString(1019, 44229, 67);
        }

        /// <summary>
        /// 44296 + 199 = 44495 hands over to GetString1021.
        /// </summary>
        public static string GetString1020()
        {
            return Cache[1020] ?? DecodeString(1020, 44296, 199);
        }

        public static string GetString1021()
        {
            return Cache[1021] ?? DecodeString(1021, 44495, 36);
        }

        public static string GetString1022()
        {
            return Cache[1022] ?? DecodeString(1022, 44531, 23);
        }

        public static string GetString1023()
        {
            return Cache[1023] ?? DecodeString(1023, 44554, 48);
        }

        public static string GetString1024()
        {
            return Cache[1024] ?? DecodeString(1024, 44602, 119);
        }

        public static string GetString1025()
        {
            return Cache[1025] ?? DecodeString(1025, 44721, 30);
        }

        public static string GetString1026()
        {
            return Cache[1026] ?? DecodeString(1026, 44751, 122);
        }

        /// <summary>
        /// 44873 + 159 = 45032, the second argument of GetString1028.
        /// </summary>
        public static string GetString1027()
        {
            return Cache[1027] ?? DecodeString(1027, 44873, 159);
        }

        public static string GetString1028()
        {
            return Cache[1028] ?? DecodeString(1028, 45032, 28);
        }

        public static string GetString1029()
        {
            return Cache[1029] ?? DecodeString(1029, 45060, 41);
        }

        public static string GetString1030()
        {
            return Cache[1030] ?? DecodeString(1030, 45101, 30);
        }

        public static string GetString1031()
        {
            return Cache[1031] ?? DecodeString(1031, 45131, 17);
        }

        public static string GetString1032()
        {
            return Cache[1032] ?? DecodeString(1032, 45148, 29);
        }

        public static string GetString1033()
        {
            return Cache[1033] ?? DecodeString(1033, 45177, 54);
        }

        public static string GetString1034()
        {
            return Cache[1034] ?? DecodeString(1034, 45231, 24);
        }

        /// <summary>
        /// 45255 + 232 = 45487 feeds GetString1036, which takes a short step of 9 to 45496.
        /// </summary>
        public static string GetString1035()
        {
            return Cache[1035] ?? DecodeString(1035, 45255, 232);
        }

        public static string GetString1036()
        {
            return Cache[1036] ?? DecodeString(1036, 45487, 9);
        }

        public static string GetString1037()
        {
            return Cache[1037] ?? DecodeString(1037, 45496, 11);
        }

        public static string GetString1038()
        {
            return Cache[1038] ?? DecodeString(1038, 45507, 8);
        }

        public static string GetString1039()
        {
            return Cache[1039] ?? DecodeString(1039, 45515, 34);
        }

        public static string GetString1040()
        {
            return Cache[1040] ?? DecodeString(1040, 45549, 14);
        }

        /// <summary>
        /// The last accessor in the chain: 45563 + 20 = 45583 is the end of the run, and 45583 −
        /// 24802 = 20781 equals the sum of every third argument from 748 through 1041.
        /// </summary>
        public static string GetString1041()
        {
            // Index 1041 is the highest index read from Cache here; if Cache were an array of
            // length 1041 or less, this read would throw before DecodeString could be reached.
            return Cache[1041] ?? DecodeString(1041, 45563, 20);
        }
    }
}
