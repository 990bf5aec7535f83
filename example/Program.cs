// The front end's part: example HOST PORT USER COMPANY
using System;
using KBpPrcraBD;

class Program
{
    static void Main(string[] args)
    {
        // The using block disposes the component on every way out, the early return after a
        // refused login included.
        using (KBpPrcra component = new KBpPrcra())
        {
            component.Set_Appserver(args[0], args[1]);
            object dataOut;
            string error;
            // A result of 1 means the login was refused; error holds the reason, and the example
            // stops before any other call.
            if (component.ProgramLogin(new object[] { args[2] }, out dataOut, out error) == 1)
            {
                Console.WriteLine("ProgramLogin refused: " + error);
                return;
            }
            component.AsignaEmpresa(new object[] { args[3] });
            component.Generic(new object[] { "Generic" }, out dataOut);
            Console.WriteLine("Generic: " + string.Join(", ", (object[])dataOut));
            Console.WriteLine("BuscarFechaServidor: " + component.BuscarFechaServidor());
        }
    }
}
