using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The assistant's route over a field. Rows run along the field's forward, one tool width apart
/// (the last one pulled in to the edge), together covering the field's width, and are worked in
/// alternating directions. Each row has a start and an end waypoint; between rows a headland turn
/// waypoint beyond the row end faces across toward the next row. Waypoints are the vehicle's
/// reference point, which stands y metres ahead of and x metres right of the tool's point.
/// </summary>
public class AssistantAiNavigator
{
    private enum WaypointKind
    {
        None,
        RowStart,
        RowEnd,
        Turn,
        NextRowStart
    }

    private struct Waypoint
    {
        public readonly Vector2 position;
        public readonly Vector2 orientation;
        public readonly Vector2 rowDirection;
        public readonly WaypointKind kind;

        public Waypoint(Vector2 position, Vector2 orientation, Vector2 rowDirection, WaypointKind kind)
        {
            this.position = position;
            this.orientation = orientation;
            this.rowDirection = rowDirection;
            this.kind = kind;
        }
    }

    private readonly Queue<Waypoint> mRoute = new Queue<Waypoint>();
    private Waypoint mCurrent;
    private readonly float mY;
    private readonly float mX;

    public AssistantAiNavigator(Field field, FieldTool tool, float revertMargin, float turningRadius, float y, float x)
    {
        mY = y;
        mX = x;
        Vector2 centre = VectorUtils.xz(field.transform.position);
        Vector2 along = VectorUtils.xz(field.transform.forward).normalized;
        Vector2 across = VectorUtils.Rotate(along, 90);
        float lastOffset = (field.width - tool.workingWidth) / 2;
        // A millimetre of slack keeps float rounding (39 / 2.6 gives just over 15) from adding a row.
        int rows = Mathf.CeilToInt((field.width - 0.001f) / tool.workingWidth);
        float previousOffset = 0;
        Vector2 previousEnd = Vector2.zero;

        for (int i = 0; i < rows; i++)
        {
            float offset = Mathf.Min(-lastOffset + i * tool.workingWidth, lastOffset);
            Vector2 direction = i % 2 == 0 ? along : -along;
            Vector2 start = centre + offset * across - field.length / 2 * direction;

            if (i == 0)
            {
                Add(start, direction, direction, WaypointKind.RowStart);
            }
            else
            {
                Vector2 turn = previousEnd + revertMargin * -direction + Mathf.Min((offset - previousOffset) / 2, turningRadius) * across;
                Add(turn, across, -direction, WaypointKind.Turn);
                Add(start, direction, direction, WaypointKind.NextRowStart);
            }

            previousEnd = start + field.length * direction;
            previousOffset = offset;
            Add(previousEnd, direction, direction, WaypointKind.RowEnd);
        }
    }

    private void Add(Vector2 toolPoint, Vector2 orientation, Vector2 rowDirection, WaypointKind kind)
    {
        Vector2 position = toolPoint + mY * orientation + mX * VectorUtils.Rotate(orientation, 90);
        mRoute.Enqueue(new Waypoint(position, orientation, rowDirection, kind));
    }

    /// <summary>
    /// The next waypoint and the heading to reach it with; both are Vector2.zero once the route is done.
    /// </summary>
    public void GetNextWaypoint(out Vector2 waypoint, out Vector2 orientation)
    {
        mCurrent = mRoute.Count > 0 ? mRoute.Dequeue() : new Waypoint();
        waypoint = mCurrent.position;
        orientation = mCurrent.orientation;
    }

    public bool ReachedRowsEnd
    {
        get { return mCurrent.kind == WaypointKind.RowEnd; }
    }

    public bool IsReverting
    {
        get { return mCurrent.kind == WaypointKind.Turn || mCurrent.kind == WaypointKind.NextRowStart; }
    }

    public bool IsPerpPrecisionRelaxed
    {
        get { return mCurrent.kind == WaypointKind.Turn; }
    }

    public bool IsParPrecisionRelaxed
    {
        get { return mCurrent.kind == WaypointKind.NextRowStart; }
    }

    public Vector2 WorkingDirection
    {
        get { return mCurrent.rowDirection; }
    }
}
