/*
 * Enumerations shared by the drainage tool, toolbar and pipes for sewer types, placement modes,
 * chamber styles and pipe drawing.
 */
namespace DrainPlan
{
    public enum SewerType { None, Auto, Unknown, Foul, Stormwater, Combined }

    /// <summary>
    /// None means the drainage tool is off.
    /// </summary>
    public enum PlacementType { None, ConnectPipe, Line, NodeOnly, Tank, Blind, Combine, InsertNode }

    public enum DrainStyle
    {
        None, Node, Point, Outfall, Channel, Gully, SinkGully, RWP, SVP, HydroBrake, Interceptor,
        RoddingEye, SepticTank, Soakaway, Attenuation, GreaseTrap, OilSeperator,
        MH_Circle_Filled, MH_Circle_Outline, MH_Ringed_Outline, IC_Circle_Filled, IC_Circle_Outline
    }

    /// <summary>
    /// The L hotkey cycles these in order, wrapping from Hybrid to Default.
    /// </summary>
    public enum LineType { Default, Dashed, Dotted, Hybrid }

    public enum Direction { Forward, Reverse }

    public enum ArrowType { None, Single, Double }

    public enum ScaleMode { Free, Fixed, DiameterOnly, GridSnapped, LegacyFree }

    public enum ChamberRoutingMode { Default, LinearPorts }

    /// <summary>
    /// A Center port leaves a pipe end without an explicit port.
    /// </summary>
    public enum ChamberBranchPort { AttachPointA, Center, AttachPointB }
}
