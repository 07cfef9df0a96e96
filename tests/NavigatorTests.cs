/*
 * Exercises AssistantAiNavigator on its own, without vehicles or simulation steps. Navigator
 * builds a field and a tool. Route calls GetNextWaypoint until it returns a zero waypoint and a
 * zero orientation, keeping each waypoint, its orientation and the working direction, plus one
 * flag string per call. The field is turned 90 degrees, so its length lies along world x; Vector2
 * values hold world x and z.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>The route planner's rules, on a 10 x 30 m field whose rows run along +x.</summary>
public class NavigatorTests
{
    private static readonly Vector2 Along = new Vector2(1, 0);
    /// <summary>
    /// Across is the direction in which successive rows are laid, world -z.
    /// </summary>
    private static readonly Vector2 Across = new Vector2(0, -1);
    private static readonly Vector2 Centre = new Vector2(50, -20);

    /// <summary>
    /// The offset test shows that y and x shift the tool along and across the heading. The turn
    /// checks require each turn waypoint to lie within 4.5 + 6.5 = 11 m of its row end.
    /// </summary>
    private static AssistantAiNavigator Navigator(float y, float x, float width = 10, float workingWidth = 4)
    {
        Simulation.Reset();
        GameObject fieldObject = new GameObject("Field");
        fieldObject.transform.position = new Vector3(50, 0, -20);
        fieldObject.transform.eulerAngles = new Vector3(0, 90, 0);
        Field field = fieldObject.AddComponent<Field>();
        field.width = width;
        field.length = 30;
        FieldTool tool = new GameObject("Tool").AddComponent<FieldTool>();
        tool.workingWidth = workingWidth;
        return new AssistantAiNavigator(field, tool, 4.5f, 6.5f, y, x);
    }

    private static List<Vector2[]> Route(AssistantAiNavigator navigator, List<string> flags)
    {
        List<Vector2[]> route = new List<Vector2[]>();
        while (true)
        {
            navigator.GetNextWaypoint(out Vector2 waypoint, out Vector2 orientation);
            // Flags use E for ReachedRowsEnd, R for IsReverting, and P and A for relaxed
            // perpendicular and parallel precision. The terminating call also adds a flag, so
            // flags has one entry more than route.
            flags.Add((navigator.ReachedRowsEnd ? "E" : "") + (navigator.IsReverting ? "R" : "")
                + (navigator.IsPerpPrecisionRelaxed ? "P" : "") + (navigator.IsParPrecisionRelaxed ? "A" : ""));
            if (waypoint == Vector2.zero && orientation == Vector2.zero) return route;
            route.Add(new[] { waypoint, orientation, navigator.WorkingDirection });
        }
    }

    [Fact]
    public void RowsCoverTheWidthInAlternatingDirectionsJoinedByHeadlandTurns()
    {
        List<string> flags = new List<string>();
        List<Vector2[]> route = Route(Navigator(0, 0), flags);

        // There are eight waypoints: row starts at 0, 3 and 6, row ends at 1, 4 and 7, and turns
        // at 2 and 5. Across the 10 m field the rows sit at -3, 1 and 3. The last strip, 1 to 5,
        // overlaps the middle one, -1 to 3, by 2 m, because 10 is not a multiple of 4.
        Assert.Equal(new[] { "", "E", "RP", "RA", "E", "RP", "RA", "E", "" }, flags);
        float[] rowOffsets = { -3, 1, 3 };
        for (int row = 0; row < 3; row++)
        {
            Vector2 start = route[row * 3][0];
            Vector2 end = route[row * 3 + 1][0];
            Vector2 direction = row % 2 == 0 ? Along : -Along;
            Assert.Equal(rowOffsets[row], Vector2.Dot(start - Centre, Across), 3);
            Assert.True(end - start == 30 * direction, "row " + row + " runs the field's length");
            Assert.True(route[row * 3][2] == direction && route[row * 3 + 1][1] == direction);
        }
        for (int turn = 2; turn < 8; turn += 3)
        {
            Vector2 rowEnd = route[turn - 1][0];
            Assert.True(route[turn][1] == Across, "the turn faces the next row");
            Assert.True(Vector2.Dot(route[turn][0] - rowEnd, route[turn - 1][1]) > 0, "the turn lies beyond the row end");
            Assert.True(Vector2.Distance(route[turn][0], rowEnd) <= 4.5f + 6.5f);
        }

        // 39 m is 15 widths of 2.6 m, though 39f / 2.6f rounds to just over 15.
        flags.Clear();
        Route(Navigator(0, 0, 39, 2.6f), flags);
        // Each row end raises one E flag, so this count is the number of rows.
        Assert.Equal(15, flags.FindAll(f => f == "E").Count);
    }

    [Fact]
    public void WaypointsStandAtTheToolOffsetAlongEachHeading()
    {
        List<Vector2[]> plain = Route(Navigator(0, 0), new List<string>());
        List<Vector2[]> offset = Route(Navigator(4, 1), new List<string>());

        // Both routes have the same count. Each offset waypoint is the plain one moved 4 m along
        // its heading and 1 m along that heading rotated 90 degrees.
        Assert.Equal(plain.Count, offset.Count);
        for (int i = 0; i < plain.Count; i++)
        {
            Vector2 heading = plain[i][1];
            Assert.True(offset[i][0] == plain[i][0] + 4 * heading + 1 * VectorUtils.Rotate(heading, 90), "waypoint " + i);
        }
    }
}
