// Stand-in for MaterialDesignThemes.Wpf.PackIconKind (MaterialDesignInXaml toolkit), not the real library: only
// the icon names Contours uses, in code (PackIconKind.X), in XAML (Kind="Lock") and as strings that reach a
// PackIcon's Kind through Enum.TryParse or a binding (menu items, tree nodes, joint types, attached files).
namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Alert,
        AlertCircle,
        Anchor,
        ArrowAll,
        ArrowDecisionOutline,
        ArrowExpandHorizontal,
        ArrowLeftRightBold,
        ArrowRightBold,
        AxisArrow,
        Circle,
        Creation,
        CubeOutline,
        CursorSingle,
        DeleteOutline,
        Earth,
        Eye,
        EyeCircleOutline,
        EyeOff,
        EyeOutline,
        FitToScreenOutline,
        FolderOutline,
        FormatListBulleted,
        ImageOutline,
        InformationCircle,
        LinkVariant,
        LocationRemove,
        Lock,
        MagnifyPlusOutline,
        PackageVariantClosed,
        Pin,
        PinOutline,
        Plus,
        RenameOutline,
        Rotate3d,
        RotateLeftVariant,
        RotateOrbit,
        RotateRight,
        ScrewLag,
        ShapeOutline,
        UnfoldLessHorizontal,
        UnfoldMoreHorizontal,
        Ungroup,
        VectorCurve,
        VectorLink,
        VectorPolyline
    }
}
