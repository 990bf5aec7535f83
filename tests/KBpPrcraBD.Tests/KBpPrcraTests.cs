using System;
using System.IO;
using System.Runtime.InteropServices;
using KBpPrcraBD;
using KBpPrcraServer;
using Xunit;

namespace KBpPrcraBD.Tests
{
    // Each test drives KBpPrcra as the front end does, against its own stand-in server on a free port.
    public class KBpPrcraTests : IDisposable
    {
        readonly StringWriter log = new StringWriter();
        readonly Server server;

        public KBpPrcraTests()
        {
            server = new Server("Clientes,Pedidos", log);
            // Port 0 asks the system for a free port; server.Port gives it back for Connect and
            // Restart.
            server.Start(0);
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>
        /// Returns the component even when the login is refused, so callers can check result and
        /// error themselves; the overload below demands 0.
        /// </summary>
        KBpPrcra Connect(string user, out int result, out object dataOut, out string error)
        {
            KBpPrcra component = new KBpPrcra();
            component.Set_Appserver("127.0.0.1", server.Port.ToString());
            result = component.ProgramLogin(new object[] { user }, out dataOut, out error);
            return component;
        }

        KBpPrcra Connect(string user)
        {
            int result;
            object dataOut;
            string error;
            KBpPrcra component = Connect(user, out result, out dataOut, out error);
            Assert.Equal(0, result);
            return component;
        }

        void Restart()
        {
            server.Stop();
            // The component still points at this port, but Stop closed its old connection, so its
            // next call meets a lost session.
            server.Start(server.Port);
        }

        [Fact]
        public void ProgramLogin_OpensASessionForTheUser()
        {
            int result;
            object dataOut;
            string error;
            using (Connect("ana", out result, out dataOut, out error))
            {
                Assert.Equal(0, result);
                // No AsignaEmpresa has run yet, so the company slot of the stub's echo is null.
                Assert.Equal(new object[] { "ana", null }, dataOut);
                Assert.Equal("", error);
            }
            server.Stop();
            // With the server stopped, the test expects the failure as result 1 with a non-empty
            // error rather than an exception.
            using (Connect("ana", out result, out dataOut, out error))
            {
                Assert.Equal(1, result);
                Assert.NotEmpty(error);
            }
        }

        [Fact]
        public void ProviderCalls_ReachTheProviderInTheSession()
        {
            using (KBpPrcra component = Connect("ana"))
            {
                object owner = "o";
                object parameters = new object[] { "p" };
                int recsOut, errorCount;
                Assert.Equal("Clientes,Pedidos", component.AS_GetProviderNames());
                // The stub's echo here is user, company, provider, Options, CommandText, Params
                // and OwnerData; Count only feeds RecsOut, checked next as 5.
                Assert.Equal(new object[] { "ana", null, "Clientes", 1, "select", new object[] { "p" }, "o" },
                    component.AS_GetRecords("Clientes", 5, out recsOut, 1, "select", ref parameters, ref owner));
                Assert.Equal(5, recsOut);
                // The stub sends Params back unchanged as {"p"}, yet the test expects parameters
                // to read "" after the call.
                Assert.Equal("", parameters);
                Assert.Equal(new object[] { "ana", null, "Clientes", "o" }, component.AS_GetParams("Clientes", ref owner));
                // A non-null Delta makes the stub return its echo; the stub always sets ErrorCount
                // to 0.
                Assert.Equal(new object[] { "ana", null, "Pedidos", "d", 3, "o" },
                    component.AS_ApplyUpdates("Pedidos", "d", 3, out errorCount, ref owner));
                Assert.Equal(new object[] { "ana", null, "Pedidos", "r", 2, "o" }, component.AS_RowRequest("Pedidos", "r", 2, ref owner));
                Assert.Equal(new object[] { "ana", null, "Pedidos", new object[] { "x" } },
                    component.AS_DataRequest("Pedidos", new object[] { "x" }));
                object executeParams = "e";
                // AS_Execute answers only through ref Params, which the stub overwrites with its
                // echo of CommandText and the old Params.
                component.AS_Execute("Pedidos", "update", ref executeParams, ref owner);
                Assert.Equal(new object[] { "ana", null, "Pedidos", "update", "e" }, executeParams);
            }
        }

        [Fact]
        public void BuscarFechaServidor_AnswersTheServerDate()
        {
            using (KBpPrcra component = Connect("ana"))
            {
                // The stub returns its own DateTime.Now on the same machine; a minute each way
                // leaves room for the round trip.
                Assert.InRange(component.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
        }

        [Fact]
        public void Generic_AnswersWithTheSessionUser()
        {
            using (KBpPrcra component = Connect("ana"))
            {
                object dataOut;
                Assert.Equal(0, component.Generic(new object[] { "g", 7 }, out dataOut));
                Assert.Equal(new object[] { "ana", null, "g", 7 }, dataOut);
            }
        }

        [Fact]
        public void AsignaEmpresa_SetsTheSessionCompany()
        {
            using (KBpPrcra component = Connect("ana"))
            {
                object dataOut;
                // The stub keeps pDataIN[0] as the session's company, so the next echo carries
                // "E01" in its second slot.
                component.AsignaEmpresa(new object[] { "E01" });
                component.Generic(new object[] { "g" }, out dataOut);
                Assert.Equal(new object[] { "ana", "E01", "g" }, dataOut);
            }
        }

        [Fact]
        public void ActualizarSalidas_ReachesTheServer()
        {
            using (KBpPrcra component = Connect("ana"))
            {
                component.ActualizarSalidas("PRG01");
                // ActualizarSalidas returns nothing, so the server's log line, the method name and
                // then its inputs joined by spaces, is the only sign that the call arrived.
                Assert.Contains("ActualizarSalidas PRG01", log.ToString());
            }
        }

        [Fact]
        public void BuscarPathProgramaArreglo_AnswersForThePrograms()
        {
            using (KBpPrcra component = Connect("ana"))
            {
                object dataOut;
                component.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, "params", "A", "ana", out dataOut);
                Assert.Equal(new object[] { "ana", null, new object[] { "P1", "P2" }, "params", "A", "ana" }, dataOut);
            }
        }

        [Fact]
        public void GenerarRMT_AnswersTheServerResult()
        {
            using (KBpPrcra component = Connect("ana"))
            {
                // The stub's GenerarRMT answers the number of inputs, here 3.
                Assert.Equal(3, component.GenerarRMT(new object[] { "a", "b", "c" }));
            }
        }

        [Fact]
        public void EjecutarSQL_AnswersTheStatementResult()
        {
            using (KBpPrcra component = Connect("ana"))
            {
                object dataOut;
                string error;
                Assert.Equal(0, component.EjecutarSQL(new object[] { "select 1" }, out dataOut, out error));
                Assert.Equal(new object[] { "ana", null, "select 1" }, dataOut);
                // An empty first input makes the stub answer 1 with its text and null data.
                Assert.Equal(1, component.EjecutarSQL(new object[] { "" }, out dataOut, out error));
                Assert.Equal("Sentencia SQL vacía", error);
            }
        }

        [Fact]
        public void Procesar_ThenProgreso_ReportsTheStartedProcess()
        {
            using (KBpPrcra component = Connect("ana"))
            {
                object dataOut;
                string error;
                // Procesar files its inputs in the session under the first one, "nomina"; Progreso
                // finds them there and echoes them again.
                Assert.Equal(0, component.Procesar(new object[] { "nomina", 12 }, out dataOut, out error));
                Assert.Equal(0, component.Progreso(new object[] { "nomina" }, out dataOut, out error));
                Assert.Equal(new object[] { "ana", null, "nomina", 12 }, dataOut);
            }
        }

        [Fact]
        public void ServerFault_ReachesTheCallerAsCOMException()
        {
            using (KBpPrcra component = Connect("ana"))
            {
                object owner = null;
                // An unknown provider makes the stub throw a FaultException that the server sends
                // as a fault; the test expects a COMException with the same text.
                COMException e = Assert.Throws<COMException>(() => component.AS_GetParams("Facturas", ref owner));
                Assert.Equal("Proveedor desconocido: Facturas", e.Message);
            }
        }

        [Fact]
        public void LostSession_IsRecoveredInANewLoggedInSession()
        {
            using (KBpPrcra component = Connect("ana"))
            {
                object dataOut, owner = null, parameters = "p";
                string error;
                int recsOut;
                component.AsignaEmpresa(new object[] { "E01" });
                Restart();
                // After the restart the echo shows "ana" but a null company, so the test expects a
                // fresh login while the new session never got E01. It also expects a null
                // CommandText to arrive as "" and the plain "p" as {"p"}.
                Assert.Equal(new object[] { "ana", null, "Clientes", 0, "", new object[] { "p" }, null },
                    component.AS_GetRecords("Clientes", 1, out recsOut, 0, null, ref parameters, ref owner));
                component.Procesar(new object[] { "nomina" }, out dataOut, out error);
                Restart();
                // The stub's Procesar answers only 0 or a fault, so the 1 expected after this
                // restart is the component's own answer.
                Assert.Equal(1, component.Procesar(new object[] { "nomina" }, out dataOut, out error));
                Assert.Equal(0, component.EjecutarSQL(new object[] { "select 1" }, out dataOut, out error));
                Assert.Equal(new object[] { "ana", null, "select 1" }, dataOut);
                Restart();
                // Processes live in each KBpPrcraService, one per connection, so the session after
                // this restart has none and Progreso answers 1.
                Assert.Equal(1, component.Progreso(new object[] { "nomina" }, out dataOut, out error));
                Assert.Equal("Proceso desconocido: nomina", error);
                server.Stop();
                // With nothing listening, EjecutarSQL is expected to throw, unlike ProgramLogin
                // against a stopped server, which answers 1.
                Assert.Throws<COMException>(() => component.EjecutarSQL(new object[] { "select 1" }, out dataOut, out error));
            }
        }

        [Fact]
        public void RefusedLogin_AnswersTheServerText_AndFailsTheReconnect()
        {
            int result;
            object dataOut;
            string error;
            using (KBpPrcra component = Connect("", out result, out dataOut, out error))
            {
                Assert.Equal(1, result);
                Assert.Equal("Usuario no válido", error);
                Restart();
                // The test expects the reconnect to log in the same empty user, be refused again,
                // and surface the stub's refusal text as the exception message.
                COMException e = Assert.Throws<COMException>(() => component.EjecutarSQL(new object[] { "select 1" }, out dataOut, out error));
                Assert.Equal("Usuario no válido", e.Message);
            }
        }

        [Fact]
        public void DBNullAndPlainInputs_AreWrappedIntoArrays()
        {
            using (KBpPrcra component = Connect("ana"))
            {
                object dataOut, owner = null, parameters = DBNull.Value, plain = "p";
                int recsOut, errorCount;
                // DBNull input is expected to reach the stub as an array holding one "", as the
                // echo's third slot shows.
                component.Generic(DBNull.Value, out dataOut);
                Assert.Equal(new object[] { "ana", null, "" }, dataOut);
                Assert.Equal(new object[] { "ana", null, "Pedidos", new object[] { "" } }, component.AS_DataRequest("Pedidos", DBNull.Value));
                Assert.Equal(new object[] { "ana", null, "Clientes", 0, "", new object[] { "" }, null },
                    component.AS_GetRecords("Clientes", 1, out recsOut, 0, null, ref parameters, ref owner));
                // Index 5 of this echo is Params, after user, company, provider, Options and
                // CommandText; the plain "p" is expected wrapped as {"p"}.
                Assert.Equal(new object[] { "p" }, ((object[])component.AS_GetRecords("Clientes", 1, out recsOut, 0, null, ref plain, ref owner))[5]);
                // A null Delta makes the stub answer null, which the test expects back as
                // DBNull.Value.
                Assert.Equal(DBNull.Value, component.AS_ApplyUpdates("Pedidos", null, 0, out errorCount, ref owner));
            }
        }

        [Fact]
        public void Dispose_ClosesTheChannel_OrAbortsItWhenFaulted()
        {
            object dataOut;
            KBpPrcra component = Connect("ana");
            component.Dispose();
            // After Dispose, a call is expected to fail with a COMException whose message names
            // ObjectDisposedException.
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => component.Generic(new object[] { "g" }, out dataOut)).Message);
            KBpPrcra faulted = Connect("ana");
            // With an empty array, the stub's AsignaEmpresa indexes past the end after Echo. That
            // error is not a FaultException, so Dispatch sends an internal service fault, which
            // faults the client's session.
            Assert.Throws<COMException>(() => faulted.AsignaEmpresa(new object[0]));
            // Disposing the faulted component is expected not to throw, since any exception here
            // fails the test.
            faulted.Dispose();
        }
    }
}
