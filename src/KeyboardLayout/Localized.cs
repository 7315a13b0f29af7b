namespace DrasaTra.KeyboardLayout;

/// A display name in Finnish, Swedish and English.
public record struct Localized(string Fi, string Sv, string En);
