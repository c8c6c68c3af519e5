/*
 * Declares the enums that layout code shares for docking, alignment, orientation, text alignment,
 * visibility and grid sizing units.
 */
namespace PellaDex.Forms.Layout;

public enum Dock { Left, Top, Right, Bottom }
public enum HorizontalAlignment { Stretch, Left, Center, Right }
public enum Orientation { Vertical, Horizontal }
public enum TextAlignment { Left, Center, Right }
public enum VerticalAlignment { Stretch, Top, Center, Bottom }
public enum Visibility { Visible, Hidden, Collapsed }
public enum GridUnit { Pixel, Auto, Star }
