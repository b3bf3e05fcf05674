/*
 * Lists GUI element and behaviour kinds, each pinned to an explicit consecutive integer from 0 to
 * 22, so the numeric codes stay fixed even if members are reordered.
 */
namespace OBTAVEL.DataDict {
  public enum OBTAVELKeyGUI {
    /// <summary>
    /// Zero is the default of any unset field of this type, so an uninitialized value reads as
    /// None.
    /// </summary>
    None           = 0,
    Model          = 1,
    Tab            = 2,
    TreeItem       = 3,
    Dialog         = 4,
    Checkbox       = 5,
    IPAddress      = 6,
    EditBox        = 7,
    RadioButtons   = 8,
    DropList       = 9,
    Gauge          = 10,
    ProgressBar    = 11,
    TextOnly       = 12,
    Counter        = 13,
    Semaphor       = 14,
    Button         = 15,
    Menu           = 16,
    Link           = 17,
    MultiText      = 18,
    Reset          = 19,
    MultiCheckbox  = 20,
    IndexTranslate = 21,
    OffsetCount    = 22
  }
} // namespace OBTAVEL.DataDict
