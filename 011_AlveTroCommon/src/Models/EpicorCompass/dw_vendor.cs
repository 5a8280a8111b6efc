/*
 * Holds a vendor code, store, short and full names and four numbered user code slots, all plain
 * strings that start null, with the meaning of the user codes left to the code that uses them.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class dw_vendor {
    public string dwvm_vendor_code { get; set; }
        
    public string dwvm_store { get; set; }
        
    public string dwvm_short_name { get; set; }
        
    public string dwvm_vendor_name { get; set; }
        
    public string dwvm_user_code_1 { get; set; }
        
    public string dwvm_user_code_2 { get; set; }
        
    public string dwvm_user_code_3 { get; set; }
        
    public string dwvm_user_code_4 { get; set; }
}
