// Names that some files use under another name or namespace than the one that declares them.
global using Services = _Services;
global using Datatables = _Datatables;
global using Cyrotor;
