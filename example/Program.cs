// Asks the confirmation service at args[0] about a foreign VAT ID and prints the answer.
// Arguments: URL OWN-ID FOREIGN-ID [Firmenname Ort PLZ Strasse ja|nein]
using System;

string Arg(int i) => i < args.Length ? args[i] : string.Empty;

UID.Check check = new UID.Check { Url = args[0] };
int code = check.Response(args[1], args[2], Arg(3), Arg(4), Arg(5), Arg(6), Arg(7) == "ja");
Console.WriteLine(code + ": " + check.Message);
Console.WriteLine("Erg_Name: " + check.Erg_Name + " " + check.ParameterMessage(check.Erg_Name));
Console.WriteLine("Erg_Ort: " + check.Erg_Ort + " " + check.ParameterMessage(check.Erg_Ort));
Console.WriteLine("Erg_PLZ: " + check.Erg_PLZ + " " + check.ParameterMessage(check.Erg_PLZ));
Console.WriteLine("Erg_Str: " + check.Erg_Str + " " + check.ParameterMessage(check.Erg_Str));
Console.WriteLine("Druck: " + check.Druck);
