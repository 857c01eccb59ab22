// Stand-in for the Unity engine: the UI Toolkit enums (UnityEngine.UIElements) the game sets on styles and controls.
namespace UnityEngine.UIElements
{
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    /// <summary>
    /// Unity also has ColumnReverse and RowReverse in this enum, so Row is 1 here but 2 in Unity.
    /// </summary>
    public enum FlexDirection { Column, Row }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween }
    public enum Wrap { NoWrap, Wrap }
    public enum Overflow { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum WhiteSpace { Normal, NoWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum PickingMode { Position, Ignore }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum ScrollViewMode { Vertical, Horizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum SliderDirection { Horizontal, Vertical }
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
}
