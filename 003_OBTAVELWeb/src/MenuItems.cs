/*
 * Defines integer text keys for the supplies order and password pages as compile-time constants,
 * so callers get the values built in.
 */
using PSVCore;

namespace OBTAVEL.Web
{
    /// <summary>
    /// Keys of the interface texts of the supplies order and password pages (StringName, bShowMenuItem):
    /// each name ends with its key. The others are DDK keys (To, From and Subject the same texts as there).
    /// </summary>
    public static class MenuItems
    {
        public const int Basic_IP_Address_715 = 715;
        public const int Cancel_710 = 710;
        public const int ErrorIssues_DataList_General_Model_194 = 194;
        public const int ErrorIssues_Error_MsgBox_Text7_1249 = 1249;
        public const int ErrorIssues_Error_MsgBox_Text8_1250 = 1250;
        public const int Error_IP_Config_Error_287_1252 = 1252;
        public const int Print_1491 = 1491;
        public const int Save_809 = 809;
        /// <summary>
        /// Save_809 and Save_809_1247 are distinct keys, 809 and 1247. When a name holds two
        /// numbers, only the last one is the key.
        /// </summary>
        public const int Save_809_1247 = 1247;
        /// <summary>
        /// Sppply_Edit_1883 and Supply_Order_1884 are neighbouring keys, 1883 and 1884.
        /// </summary>
        public const int Sppply_Edit_1883 = 1883;
        /// <summary>
        /// The three Supply_Message keys differ only by number: 2548, 2560 and 2561.
        /// </summary>
        public const int Supply_Message_2548 = 2548;
        public const int Supply_Message_2560 = 2560;
        public const int Supply_Message_2561 = 2561;
        public const int Supply_OnlineVerify_4019 = 4019;
        public const int Supply_Order_1884 = 1884;
        /// <summary>
        /// The two Supply_Source keys, 2551 and 2552, are separate from the source title, 2562.
        /// </summary>
        public const int Supply_Source_2551 = 2551;
        public const int Supply_Source_2552 = 2552;
        public const int Supply_Source_Title_2562 = 2562;
        /// <summary>
        /// Only the last number is the key here too: 1230, not 201.
        /// </summary>
        public const int UserID_201_1230 = 1230;
        public const int UsersUser_1232 = 1232;
        public const int Web_Account_Error_222_1251 = 1251;
        public const int Web_Change_Conpass_1246 = 1246;
        public const int Web_Change_Newpass_1245 = 1245;
        public const int Web_Change_Oldpass_1244 = 1244;
        public const int Web_Change_Pass_1079 = 1079;
        public const int Web_Enter_Models_Item1_479 = 479;
        public const int Web_Enter_Models_Title_2547 = 2547;
        public const int Web_List_All_Supplies_Item4_2546 = 2546;
        public const int Web_List_Models_Item2_2544 = 2544;
        public const int Web_List_Supplies_Button_1708 = 1708;
        public const int Web_List_Supplies_Item3_2545 = 2545;
        public const int Web_No_Supply_2564 = 2564;
        public const int Web_Printer_Location_427 = 427;
        public const int Web_Server_Name_424 = 424;
        /// <summary>
        /// Web_Supply_Code has two keys, 1390 and 1394. The name alone does not pick one, so use
        /// the full constant name.
        /// </summary>
        public const int Web_Supply_Code_1390 = 1390;
        public const int Web_Supply_Code_1394 = 1394;
        public const int Web_Supply_Default_2563 = 2563;
        public const int Web_Supply_Image_2557 = 2557;
        public const int Web_Supply_Preview_2566 = 2566;
        public const int Web_Supply_Qty_2565 = 2565;
        /// <summary>
        /// The two Web_Supply_Title keys, 2556 and 4020, are far apart in number.
        /// </summary>
        public const int Web_Supply_Title_2556 = 2556;
        public const int Web_Supply_Title_4020 = 4020;
        public const int Web_User_Blank_Error_126_1248 = 1248;
        public const int Web_User_Change_Message_1253 = 1253;
        /// <summary>
        /// These five take their values from DDK when this code compiles, so renumbering a DDK
        /// member changes them only after a rebuild.
        /// </summary>
        public const int Web_Review_Message_To = (int)DDK.To;
        public const int Web_Review_Message_From = (int)DDK.From;
        public const int Web_Review_Message_Subject = (int)DDK.Subject;
        public const int Web_Review_Message_Body = (int)DDK.Web_Review_Message_Body;
        public const int IMC_CreateOnline = (int)DDK.IMC_CreateOnline;
    }
}
