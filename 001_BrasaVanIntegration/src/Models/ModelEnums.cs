namespace BrasaVan.Integration.Models;

// Stored as numbers in JSON (user strings and definition digests): the order of each enum is a format.
public enum SourceGeometryKind { Mesh, Brep, Extrusion, Surface }

public enum MemberCategory { Wall, Column, Beam, Slab }

public enum ProfileFamily { Rectangle, I, U, C }

public enum ArchitecturalPanelRole { Floor, Ceiling, Roof, RoofSlab, Roofing, Ramp, RampFlight, RampLanding }

public enum ArchitecturalStairRole { Flight, Landing, Stringer }

/// <summary>The reverse protocol sends the operation as 0..2.</summary>
public enum ArchitecturalDoorOperation { SingleSwingLeft, SingleSwingRight, DoubleSwing }

public enum ArchitecturalWindowPartition { Single, DoubleVertical, DoubleHorizontal, DoubleHungDouble }
