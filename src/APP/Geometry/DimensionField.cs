/*
 * Positions a dimension marker between two given transforms: Initialize stores the id, axis and
 * both end transforms, moves the marker to the given position, and turns vertical markers -90
 * degrees about Y.
 */
using UnityEngine;
using APP.Geometry.Models;
using Libraries;

namespace APP.Geometry {
  public class DimensionField : Modules.DimensionField {
    public enum AxisType { Horizontal, Vertical }
    public int Id { get; private set; }
    public AxisType Axis { get; private set; }

    public void Initialize(int id, AxisType type, Transform startPoint, Transform endPoint, Vector3 position) {
      Id = id;
      Axis = type;
      DimensionStartPoint = startPoint;
      DimensionEndPoint = endPoint;
      transform.position = position;

      transform.eulerAngles = Axis == AxisType.Horizontal
        ? new Vector3(0, 0, 0)
        : new Vector3(0, -90, 0);
    }
  }
}
