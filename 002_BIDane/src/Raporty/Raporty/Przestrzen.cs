// Przestrzeń nazw, którą DefinicjeDokumenty.cs włącza przez using; musi istnieć, choć nie ma w niej typów.
namespace BI.Dane.Raporty.Raporty { }
