using System.Windows;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// Common parameter shape that collects whichever fields a particular mensuration parameter type
  /// defines.
  /// </summary>
  internal class MensurationParameter
  {
    internal MensurationParameter()
    {
    }

    /// <summary>
    /// Null input leaves every field at its default; each overload copies only the fields its
    /// source type has.
    /// </summary>
    internal MensurationParameter(MensurationPointParameter pointParam)
    {
      if (pointParam != null)
      {
        this.PixelSize = pointParam.PixelSize;
        this.MosaicRule = pointParam.MosaicRule;
      } 
    }

    internal MensurationParameter(MensurationHeightParameter heightParam)
    {
      if (heightParam != null)
      {
        this.PixelSize = heightParam.PixelSize;
        this.MosaicRule = heightParam.MosaicRule;
        this.LinearUnit = heightParam.LinearUnit;
      }
    }

    internal MensurationParameter(MensurationLengthParameter lengthParam)
    {
      if (lengthParam != null)
      {
        this.PixelSize = lengthParam.PixelSize;
        this.MosaicRule = lengthParam.MosaicRule;
        this.LinearUnit = lengthParam.LinearUnit;
        this.AngularUnit = lengthParam.AngularUnit;
      }
    }

    internal MensurationParameter(MensurationAreaParameter areaParam)
    {
      if (areaParam != null)
      {
        this.PixelSize = areaParam.PixelSize;
        this.MosaicRule = areaParam.MosaicRule;
        this.LinearUnit = areaParam.LinearUnit;
        this.AreaUnits = areaParam.AreaUnits;
      }
    }

    public MensurationOperation MensurationOperation { get; set; }

    public Size? PixelSize { get; set; }

    public MosaicRule MosaicRule { get; set; }

    public esriUnits? LinearUnit { get; set; }

    public DirectionUnit AngularUnit { get; set; }

    public AreaUnit AreaUnits { get; set; }
  }

  /// <summary>
  /// Base class for all types of mensuration parameters.
  /// </summary>
  public abstract class MensurationParameterBase
  {
    /// <summary>
    /// Gets or sets the pixel size required to capture the measurement.
    /// </summary>
    public Size? PixelSize { get; set; }

    /// <summary>
    /// Gets or sets the rule that will be applied to the collection of rasters
    /// in order to select the relevant subset (or subsets) that will be used in the analysis of the input point.
    /// </summary>
    public MosaicRule MosaicRule { get; set; }

    
    /// <summary>
    /// Protected so only the derived operation types can be created.
    /// </summary>
    protected MensurationParameterBase() {}

  }


  /// <summary>
  /// Input parameters for a length operation.
  /// </summary>
  public sealed class MensurationLengthParameter : MensurationParameterBase
  {
    /// <summary>
    /// Creates a new instance of the parameter class.
    /// </summary>
    public MensurationLengthParameter()
    {
    }

    /// <summary>
    /// The input unit is used to convert the unit for any linear measurement.
    /// </summary>
    public esriUnits? LinearUnit { get; set; }

    /// <summary>
    /// The input unit is used to convert the unit for any angular measurements.
    /// </summary>
    public DirectionUnit AngularUnit { get; set; }

    /// <summary>
    /// Whether the length measurement is a 3D measurement.
    /// </summary>
    public bool Use3D { get; set; }

  }

  /// <summary>
  /// Input parameters for an area operation.
  /// </summary>
  public sealed class MensurationAreaParameter : MensurationParameterBase
  {
    /// <summary>
    /// Creates a new instance of the parameter class.
    /// </summary>
    public MensurationAreaParameter()
    {
    }

    /// <summary>
    /// The input unit is used to convert the unit for any linear measurement.
    /// </summary>
    public esriUnits? LinearUnit { get; set; }
    
    /// <summary>
    /// The area measurement unit to return the shape area in.
    /// </summary>
    public AreaUnit AreaUnits { get; set; }

    /// <summary>
    /// Whether the area measurement is a 3D measurement.
    /// </summary>
    public bool Use3D { get; set; }
  }

  /// <summary>
  /// Input parameters for a height operation.
  /// </summary>
  public sealed class MensurationHeightParameter : MensurationParameterBase
  {
    /// <summary>
    /// Creates a new instance of the parameter class.
    /// </summary>
    public MensurationHeightParameter()
    {
    }

    /// <summary>
    /// The input unit is used to convert the unit for any linear measurement.
    /// </summary>
    public esriUnits? LinearUnit { get; set; }
  }

  /// <summary>
  /// Input parameters for a point operation.
  /// </summary>
  public sealed class MensurationPointParameter : MensurationParameterBase
  {
    /// <summary>
    /// Creates a new instance of the parameters.
    /// </summary>
    public MensurationPointParameter()
    {
    }

    /// <summary>
    /// Whether the point return is 2D or 3D.
    /// </summary>
    public bool Use3D { get; set; }
  }
}
