using System.Collections.Generic;

namespace ObreVia.Engine.Text;

/// <summary>An in-memory candidate accepted only after object vacancy, pixel and selectability checks.</summary>
internal sealed record StagedEdit(
    byte[] Result,
    string Wanted,
    PlacedText Placed,
    PixelBuffer Before,
    PdfRect PageRect,
    double Scale,
    Dictionary<int, int> CharactersBefore,
    Dictionary<int, int> RemovedCharacters);
