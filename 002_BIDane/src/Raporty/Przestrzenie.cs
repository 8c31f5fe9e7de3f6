// Przestrzenie nazw, które definicje raportów włączają przez using (DefinicjeDokumenty.cs);
// muszą istnieć, nawet gdy nie ma w nich jeszcze typów.
namespace BI.Dane.Raporty.Motor { }
namespace BI.Dane.Raporty.Raporty { }
