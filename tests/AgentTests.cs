/*
 * Drives the running agent over HTTP through one TestAgent fixture that every test shares: each
 * job is posted as a JSON body built from anonymous objects, and the reply is read back as a
 * dictionary whose numbers are taken through Num. All tests share the fixture's register state
 * (pairing, Z and receipt numbers, departments, connection settings), so the A_ test relies on
 * running first and some tests change settings that later ones inherit. The constructor voids any
 * open ticket before every test, which is what lets each test start from an empty register.
 * Amounts are in kurus; only the shorthand pay bodies give a total in lira.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace RenroTra.Tests
{
    /// <summary>
    /// Each job of ../shared/JOBS.md over HTTP, then the rules and error paths the jobs rest on.
    /// The first test starts from a new register (not paired, departments on older KDV rates).
    /// </summary>
    [TestCaseOrderer("RenroTra.Tests.ByNameOrderer", "ZalsaTecGmp3Agent.Tests")]
    public sealed class AgentTests : IClassFixture<TestAgent>
    {
        /// <summary>
        /// Password sent to the supervisor-only routes; Rule_SupervisorPasswordRequired shows
        /// departman-senkron and report-z refusing without one.
        /// </summary>
        private const string Supervisor = "1234";
        private readonly TestAgent _agent;

        /// <summary>
        /// xUnit makes a new AgentTests for every test while the IClassFixture TestAgent is shared,
        /// so this void-open runs before each test and clears any ticket the previous one left open
        /// (Job09, for one, asserts has_open and never closes it). Its reply is ignored, whether or
        /// not a ticket was open.
        /// </summary>
        public AgentTests(TestAgent agent)
        {
            _agent = agent;
            _agent.Post("/gmp3/void-open");
        }

        /// <summary>
        /// Converts whatever numeric type the parsed JSON value came back as to long, so asserts
        /// can compare with long literals such as 1250L; a missing key throws KeyNotFoundException
        /// and fails the test.
        /// </summary>
        private static long Num(Dictionary<string, object> map, string key)
        {
            return Convert.ToInt64(map[key]);
        }

        /// <summary>
        /// One item in the agent's JSON field names; count is a double so fractional quantities
        /// such as 0.5 or 1.25 pass through, and kdv is the rate in percent (1, 10, 20, or 18 and
        /// 20 where a refusal is wanted).
        /// </summary>
        private static object Item(string name, int kdv, int unitPriceKurus, double count)
        {
            return new { name = name, kdv_oran = kdv, unit_price_kurus = unitPriceKurus, count = count };
        }

        /// <summary>
        /// One payments entry. In these tests type 4 rows come back in payments_out with card
        /// fields (terminal, stan, auth code, rrn), type 8 goes with meal vouchers and vas_app_id,
        /// and type 1 is the plain payment used for partial pays.
        /// </summary>
        private static object Payment(int amountKurus, int paymentType)
        {
            return new { amount_kurus = amountKurus, payment_type = paymentType };
        }

        /// <summary>
        /// Opens or reuses a ticket, asserting ok, then sells one line "SU" at KDV 1 and returns
        /// the item-sale reply; the ticket is left open with nothing paid, which the handle and
        /// void tests build on.
        /// </summary>
        private Dictionary<string, object> StartTicketWithItem(int unitPriceKurus, int count)
        {
            Assert.True((bool)_agent.Post("/gmp3/ticket-start")["ok"]);
            return _agent.Post("/gmp3/item-sale", Item("SU", 1, unitPriceKurus, count));
        }

        /// <summary>A card sale of 40 TL, its payments_out row (terminal, stan, bank...).</summary>
        private Dictionary<string, object> CardSale()
        {
            // One type 4 payment of the full 4000 settles the ticket in a single call; row 0 is
            // that card payment, and its terminal_id, stan_no, bank and batch fields are what
            // Job11 and the card-reversal rule send back to find it.
            Dictionary<string, object> r = _agent.Post("/gmp3/pay", new { total_kurus = 4000, payments = new[] { Payment(4000, 4) } });
            Assert.Equal("odeme basarili", r["message"]);
            return JsonUtil.GetObjectList(r, "payments_out")[0];
        }

        /// <summary>
        /// keep_open_ticket lets a payment below the total leave the ticket open instead of being
        /// refused; the single CAY line is priced at the whole total so items and total agree, and
        /// the remainder is total minus paid, e.g. 5000 − 2000 = 3000.
        /// </summary>
        private Dictionary<string, object> PartialPay(int totalKurus, int paidKurus)
        {
            return _agent.Post("/gmp3/pay", new
            {
                total_kurus = totalKurus,
                keep_open_ticket = 1,
                items = new[] { Item("CAY", 1, totalKurus, 1) },
                payments = new[] { Payment(paidKurus, 1) }
            });
        }

        /// <summary>
        /// Needs the new register the class summary describes, and its name sorts ahead of every
        /// Job and Rule test. It walks the first-use path: the first pay pairs the register, a KDV
        /// 20 line is refused while departments still carry the older rates, a department sync
        /// after that sale is refused until a Z is asked for, and once synced the same KDV 20 pay
        /// goes through.
        /// </summary>
        [Fact]
        public void A_NewRegister_PayPairsItself_Kdv20NeedsDepartmentSync_SyncAfterSaleNeedsZ()
        {
            Assert.False((bool)_agent.Post("/gmp3/echo")["paired"]);
            // Shorthand body: the total in lira with one payment_type and no items; 12.50 comes
            // back as total_receipt 1250 kurus.
            Dictionary<string, object> pay = _agent.Post("/gmp3/pay", new { total = 12.50, payment_type = 1 });
            Assert.Equal("odeme basarili", pay["message"]);
            Assert.Equal(1250L, Num(pay, "total_receipt"));
            Assert.True((bool)_agent.Post("/gmp3/echo")["paired"]);

            // Sent again after the sync below, so the only change between the refusal and the
            // success is the department state.
            object kdv20 = new { total_kurus = 2000, items = new[] { Item("KITAP", 20, 2000, 1) }, payments = new[] { Payment(2000, 1) } };
            Dictionary<string, object> refused = _agent.Post("/gmp3/pay", kdv20);
            Assert.False((bool)refused["ok"]);
            Assert.Contains("KDV %20 icin departman yok", (string)refused["message"]);
            Assert.False((bool)_agent.Get("/gmp3/kdv")["departman_uyumlu"]);

            // The earlier sale makes the sync need a Z; without do_z the reply is ok false and its
            // message points to do_z=1.
            Dictionary<string, object> noZ = _agent.Post("/gmp3/departman-senkron", new { supervisor_password = Supervisor });
            Assert.False((bool)noZ["ok"]);
            Assert.Contains("do_z=1", (string)noZ["message"]);

            // The message is passed as the assert's user message so a failure shows the agent's
            // reason.
            Dictionary<string, object> sync = _agent.Post("/gmp3/departman-senkron", new { supervisor_password = Supervisor, do_z = 1 });
            Assert.True((bool)sync["departman_uyumlu"], (string)sync["message"]);
            Assert.Equal("odeme basarili", _agent.Post("/gmp3/pay", kdv20)["message"]);
        }

        [Fact]
        public void Job01_Start_ListensOnConfiguredPortAndWritesLog()
        {
            Assert.True((bool)_agent.Get("/health")["ok"]);
            string log = File.ReadAllText(Path.Combine(_agent.DataDir, "agent-http.log"));
            Assert.Contains("listen 127.0.0.1:" + _agent.Config.ListenPort, log);

            // The JSON is malformed (no comma after 18003, no closing brace), so AgentConfig.Load
            // falls back to 17999 instead of reading 18003.
            string broken = Path.Combine(_agent.DataDir, "broken-config.json");
            File.WriteAllText(broken, "{\"listen_port\": 18003 \"x\"");
            Assert.Equal(17999, AgentConfig.Load(broken).ListenPort);
        }

        [Fact]
        public void Job02_Health()
        {
            // has_open is false because the constructor voided any leftover ticket; xml is the
            // GMP.XML path inside the fixture's data directory.
            Dictionary<string, object> h = _agent.Get("/");
            Assert.Equal(Program.Version, h["version"]);
            Assert.True((bool)h["ready"]);
            Assert.Equal(Path.Combine(_agent.DataDir, "GMP.XML"), h["xml"]);
            Assert.True((bool)((Dictionary<string, object>)h["dll_runtime"])["dll_ok"]);
            Assert.False((bool)h["has_open"]);
        }

        [Fact]
        public void Job03_Discover()
        {
            // com_ports only has to be present, so any list, even an empty one, passes; gmp_xml
            // must contain the expected INTERFACE element.
            Dictionary<string, object> d = _agent.Get("/gmp3/discover");
            Assert.True((bool)d["echo_ok"]);
            Assert.Equal("Echo OK - aktif GMP3 interface", JsonUtil.GetObjectList(d, "devices")[0]["label"]);
            Assert.NotNull(d["com_ports"]);
            Assert.Contains("<INTERFACE ID=\"ZALSATEC_GMP3\"", (string)d["gmp_xml"]);
        }

        [Fact]
        public void Job04_Echo()
        {
            // Bit 0 of status must match paired. Ranges rather than exact values keep this test
            // independent of how many receipts and Z reports ran before it.
            Dictionary<string, object> e = _agent.Post("/gmp3/echo");
            Assert.Equal("echo ok", e["message"]);
            Assert.NotEqual("", e["ecr_version"]);
            Assert.Equal((Num(e, "status") & 1) == 1, (bool)e["paired"]);
            Assert.True(Num(e, "z_no") >= 1);
            Assert.True(Num(e, "fis_no") >= 0);
        }

        [Fact]
        public void Job05_Pairing()
        {
            // Every ECR identity field and hash_expire must be non-empty, and pairing must leave
            // the KDV cache filled, which Job12 relies on.
            Dictionary<string, object> p = _agent.Post("/gmp3/pairing");
            Assert.Equal("pairing ok", p["message"]);
            Assert.NotEqual("", p["ecr_serial"]);
            Assert.NotEqual("", p["ecr_brand"]);
            Assert.NotEqual("", p["ecr_model"]);
            Assert.NotEqual("", p["hash_expire"]);
            Assert.True((bool)p["kdv_cache_ok"]);
        }

        [Fact]
        public void Job06_Config_TcpThenUsb()
        {
            // TCP settings are stored and returned by GET /gmp3/config, while model is checked in
            // ui-settings.json.
            Dictionary<string, object> tcp = _agent.Post("/gmp3/config",
                new { baglanti_modu = "tcp", host = "127.0.0.1", port = 7600, model = "ide280", terminal_serial = "T-77" });
            Assert.True((bool)tcp["ok"], (string)tcp["message"]);
            Assert.True(Num(tcp, "interface_handle") > 0);
            Dictionary<string, object> cfg = _agent.Get("/gmp3/config");
            Assert.Equal("tcp", cfg["baglanti_modu"]);
            Assert.Equal(7600L, Num(cfg, "port"));
            Assert.Equal("T-77", cfg["terminal_serial"]);
            Assert.Contains("\"model\":\"ide280\"", File.ReadAllText(Path.Combine(_agent.DataDir, "ui-settings.json")));

            // Switching to USB rewrites GMP.XML: the port name gets the \\.\ device prefix and
            // IsTcpConnection becomes FALSE, and an echo afterwards must still answer. The agent
            // stays on USB COM3 for the tests after this one.
            Assert.True((bool)_agent.Post("/gmp3/config", new { baglanti_modu = "usb", com_port = "COM3" })["ok"]);
            string xml = File.ReadAllText(Path.Combine(_agent.DataDir, "GMP.XML"));
            Assert.Contains("<PortName>\\\\.\\COM3</PortName>", xml);
            Assert.Contains("<IsTcpConnection>FALSE</IsTcpConnection>", xml);
            Assert.Equal("echo ok", _agent.Post("/gmp3/echo")["message"]);
        }

        [Fact]
        public void Job07_Pay_TwoItemsIskontoCashAndCard()
        {
            // Items: 2 × 1000 = 2000 and 1.25 × 800 = 1000, so 3000 before the 10 percent iskonto
            // of 300, giving 2700; the 1000 + 1700 payments add up to exactly that.
            Dictionary<string, object> r = _agent.Post("/gmp3/pay", new
            {
                total_kurus = 2700,
                items = new[] { Item("ELMA", 1, 1000, 2), Item("PEYNIR", 1, 800, 1.25) },
                iskonto = new { mode = "percent", value = 10 },
                payments = new[] { Payment(1000, 1), Payment(1700, 4) },
                user_messages = new[] { new { message = "TESEKKURLER" } }
            });
            Assert.Equal("odeme basarili", r["message"]);
            Assert.Equal(2700L, Num(r, "total_receipt"));
            Assert.Equal(2700L, Num(r, "total_payment"));
            Assert.True(Num(r, "fis_no") > 0);
            // Row 1 is the second payment, the type 4 card part, and its rrn must also appear at
            // the top level of the reply.
            Dictionary<string, object> card = JsonUtil.GetObjectList(r, "payments_out")[1];
            Assert.Equal(1700L, Num(card, "amount_kurus"));
            Assert.NotEqual("", card["auth_code"]);
            Assert.NotEqual("", card["terminal_id"]);
            Assert.Equal(card["rrn"], r["rrn"]);
        }

        [Fact]
        public void Job08_PayCancel_VoidsTheOpenTicketInTheBackground()
        {
            // pay-cancel answers at once with cancel_requested while the void runs in the
            // background, so the test waits for the open ticket to go instead of checking straight
            // away.
            StartTicketWithItem(500, 1);
            Dictionary<string, object> c = _agent.Post("/gmp3/pay-cancel");
            Assert.True((bool)c["cancel_requested"]);
            Assert.True(_agent.WaitNoOpenTicket());
        }

        [Fact]
        public void Job09_HandleDurum()
        {
            // 2 × 750 = 1500 on one line, since item_count counts lines, not units; with nothing
            // paid the suggested recovery is void_all_close.
            StartTicketWithItem(750, 2);
            Dictionary<string, object> d = _agent.Get("/gmp3/handle-durum");
            Assert.True((bool)d["has_open"]);
            Assert.Equal(1500L, Num(d, "total_kurus"));
            Assert.Equal(0L, Num(d, "total_payment"));
            Assert.Equal(1L, Num(d, "item_count"));
            Assert.Equal(0L, Num(d, "payment_count"));
            Assert.Equal("void_all_close", d["recovery_oneri"]);
        }

        [Fact]
        public void Job10_HandleRecovery_AnalyzeThenExecute()
        {
            // analyze only proposes; execute with no adim given then closes this unpaid ticket.
            StartTicketWithItem(500, 1);
            Assert.Equal("void_all_close", _agent.Post("/gmp3/handle-recovery", new { mode = "analyze" })["recovery_oneri"]);
            Dictionary<string, object> x = _agent.Post("/gmp3/handle-recovery", new { mode = "execute" });
            Assert.True((bool)x["ok"], (string)x["message"]);
            Assert.False((bool)x["has_open"]);
        }

        [Fact]
        public void Job11_CardVoid()
        {
            // The void finds the card sale by its terminal, stan, bank BKM id and batch; the iade
            // fields are the bank's answer to the reversal.
            Dictionary<string, object> card = CardSale();
            Dictionary<string, object> v = _agent.Post("/gmp3/void", new
            {
                total_kurus = 4000,
                terminal_id = card["terminal_id"],
                stan_no = card["stan_no"],
                bank_bkm_id = card["bank_bkm_id"],
                batch_no = card["batch_no"],
                auth_code = card["auth_code"],
                reverse_mode = "void"
            });
            Assert.Equal("kart iptali (void) basarili", v["message"]);
            Assert.NotEqual("", v["iade_auth_code"]);
            Assert.NotEqual("", v["iade_rrn"]);
        }

        [Fact]
        public void Job12_Kdv()
        {
            _agent.Post("/gmp3/pairing"); // fills the KDV cache
            // The allowed list must be exactly 1, 10, 20 in that order, and dept_map is keyed by
            // the rate as a string.
            Dictionary<string, object> k = _agent.Get("/gmp3/kdv");
            Assert.Equal(new object[] { 1, 10, 20 }, (object[])k["allowed_kdv"]);
            Assert.True(((Dictionary<string, object>)k["dept_map"]).ContainsKey("1"));
            Assert.True(k.ContainsKey("departman_uyumlu"));
        }

        [Fact]
        public void Job13_YemekVas()
        {
            Dictionary<string, object> y = _agent.Get("/gmp3/yemek-vas");
            Dictionary<string, object> app = JsonUtil.GetObjectList(y, "apps")[0];
            Assert.True(Num(app, "app_id") > 0);
            Assert.NotEqual("", app["name"]);
        }

        [Fact]
        public void Job14_DepartmanSenkron()
        {
            // do_z=1 lets the sync succeed whatever sales earlier tests made since the last Z;
            // afterwards the map holds a department for each allowed rate 1, 10 and 20.
            Dictionary<string, object> s = _agent.Post("/gmp3/departman-senkron", new { supervisor_password = Supervisor, do_z = 1 });
            Assert.True((bool)s["ok"], (string)s["message"]);
            Assert.True((bool)s["departman_uyumlu"]);
            Dictionary<string, object> map = (Dictionary<string, object>)s["dept_map"];
            Assert.True(map.ContainsKey("1") && map.ContainsKey("10") && map.ContainsKey("20"));
        }

        [Fact]
        public void Job15_VoidOpen()
        {
            StartTicketWithItem(500, 1);
            // Unlike pay-cancel, void-open has finished when it replies, so HasOpenTicket is
            // checked straight away.
            Dictionary<string, object> v = _agent.Post("/gmp3/void-open");
            Assert.Equal("acik fis iptal edildi ve kapatildi", v["message"]);
            Assert.True((bool)v["voided"]);
            Assert.False(_agent.HasOpenTicket());
        }

        [Fact]
        public void Job16_VoidSale()
        {
            long fisBefore = Num(_agent.Post("/gmp3/echo"), "fis_no");
            Dictionary<string, object> v = _agent.Post("/gmp3/void-sale",
                new { org_z_no = 1, org_fis_no = 1, total = 12.50, items = new[] { Item("SU", 1, 500, 2), Item("EKMEK", 1, 250, 1) } });
            Assert.Equal("satis iptali tamamlandi", v["message"]);
            Assert.Equal(fisBefore + 1, Num(v, "fis_no"));
            Assert.Equal(1250L, Num(v, "amount_kurus"));
        }

        [Fact]
        public void Job17_VoidPayment()
        {
            // After the only 2000 payment is voided nothing counts as paid, so the remainder
            // returns to the full 5000.
            PartialPay(5000, 2000);
            Dictionary<string, object> v = _agent.Post("/gmp3/void-payment", new { payment_index = 0 });
            Assert.True((bool)v["voided_payment"], (string)v["message"]);
            Assert.Equal(5000L, Num(v, "remaining_kurus"));
            Assert.Equal(0L, Num(v, "total_payment"));
        }

        [Fact]
        public void Job18_TicketStart()
        {
            // A second ticket-start while one is open returns the same handle with reused set
            // instead of an error; the handle comes back as a string, hence the compare with "0".
            Dictionary<string, object> t = _agent.Post("/gmp3/ticket-start");
            Assert.True((bool)t["session_active"]);
            Assert.NotEqual("0", t["handle"]);
            Dictionary<string, object> again = _agent.Post("/gmp3/ticket-start");
            Assert.True((bool)again["reused"]);
            Assert.Equal(t["handle"], again["handle"]);
        }

        [Fact]
        public void Job19_ItemSale_WholeAndFractionalCount()
        {
            // item_index counts from 1 and total_receipt is the running ticket total: 2 × 500 =
            // 1000 after the first line.
            Dictionary<string, object> first = StartTicketWithItem(500, 2);
            Assert.Equal(1L, Num(first, "item_index"));
            Assert.Equal(1000L, Num(first, "total_receipt"));
            // 0.5 goes out with count precision 3, i.e. 500 thousandths, so the line adds 12000 ×
            // 500 / 1000 = 6000 and the total becomes 1000 + 6000 = 7000; item_count is now 2
            // lines.
            Dictionary<string, object> kg = _agent.Post("/gmp3/item-sale", Item("PEYNIR", 1, 12000, 0.5));
            Assert.Equal(2L, Num(kg, "item_index"));
            Assert.Equal(2L, Num(kg, "item_count"));
            Assert.Equal(3L, Num(kg, "count_precision"));
            Assert.Equal(7000L, Num(kg, "total_receipt"));
        }

        [Fact]
        public void Job20_VoidItem_UntilTheLineIsGone()
        {
            // Three units of 500 make 1500; voiding 1 leaves 1000, voiding the other 2 leaves 0,
            // and a further void on the emptied line is refused with already_voided.
            StartTicketWithItem(500, 3);
            Dictionary<string, object> one = _agent.Post("/gmp3/void-item", new { item_index = 1, count = 1 });
            Assert.Equal(1000L, Num(one, "total_receipt"));
            Assert.Equal(0L, Num(_agent.Post("/gmp3/void-item", new { item_index = 1, count = 2 }), "total_receipt"));
            Dictionary<string, object> again = _agent.Post("/gmp3/void-item", new { item_index = 1, count = 1 });
            Assert.False((bool)again["ok"]);
            Assert.True((bool)again["already_voided"]);
        }

        [Fact]
        public void Job21_ReportZ_AdvancesZ()
        {
            // A Z report moves z_no up by one and restarts fis_no at 0.
            long z = Num(_agent.Post("/gmp3/echo"), "z_no");
            Assert.Equal("rapor ok", _agent.Post("/gmp3/report-z", new { supervisor_password = Supervisor })["message"]);
            Dictionary<string, object> e = _agent.Post("/gmp3/echo");
            Assert.Equal(z + 1, Num(e, "z_no"));
            Assert.Equal(0L, Num(e, "fis_no"));
        }

        [Fact]
        public void Job22_ReportX()
        {
            // The X report needs no password. The same call with a web page origin passed to Call
            // gets status 403 and ok false.
            Assert.Equal("rapor ok", _agent.Post("/gmp3/report-x")["message"]);
            Dictionary<string, object> fromPage = _agent.Call("POST", "/gmp3/report-x", new { }, "http://evil.example");
            Assert.Equal(403, fromPage["_status"]);
            Assert.False((bool)fromPage["ok"]);
        }

        [Fact]
        public void Job23_UnknownRoute()
        {
            // An unknown path gets 404 with the list of routes, written as method and path, e.g.
            // "POST /gmp3/pay".
            Dictionary<string, object> r = _agent.Get("/gmp3/nope");
            Assert.Equal(404, r["_status"]);
            Assert.Contains("POST /gmp3/pay", (object[])r["routes"]);
        }

        [Fact]
        public void Rule_CardReversal_RequiredFieldsAndBankAnswers()
        {
            // A void without terminal_id, and a refund without the original ticket date, are
            // refused with messages naming the missing field.
            Dictionary<string, object> noTerminal = _agent.Post("/gmp3/void", new { total_kurus = 100, stan_no = 1, bank_bkm_id = 12 });
            Assert.Contains("terminal_id bilgisi zorunlu", (string)noTerminal["message"]);
            Dictionary<string, object> noDate = _agent.Post("/gmp3/void",
                new { total_kurus = 100, terminal_id = "T1", stan_no = 1, bank_bkm_id = 12, reverse_mode = "refund" });
            Assert.Contains("orijinal fis tarihi zorunlu", (string)noDate["message"]);

            Dictionary<string, object> card = CardSale();
            // Refunds 1500 of the 4000 sale, giving the original date as yesterday's yyMMdd and
            // time 1200; it names the bank by bank_name where the void used bank_bkm_id.
            object refund = new
            {
                total_kurus = 1500,
                terminal_id = card["terminal_id"],
                stan_no = card["stan_no"],
                bank_name = card["bank_name"],
                batch_no = card["batch_no"],
                rrn = card["rrn"],
                ticket_date = DateTime.Now.AddDays(-1).ToString("yyMMdd"),
                ticket_time = "1200",
                reverse_mode = "refund"
            };
            Assert.Equal("kart iadesi (refund) basarili", _agent.Post("/gmp3/void", refund)["message"]);

            // stan 999999 matches no approved sale, so the message carries the bank's refusal.
            Dictionary<string, object> unknown = _agent.Post("/gmp3/void",
                new { total_kurus = 4000, terminal_id = card["terminal_id"], stan_no = 999999, bank_bkm_id = card["bank_bkm_id"], reverse_mode = "void" });
            Assert.Contains("banka reddi: 12", (string)unknown["message"]);
        }

        [Fact]
        public void Rule_HandleRecovery_PartialPaymentBlocksVoidUntilPaymentVoided()
        {
            // With 1000 of 3000 paid, analyze proposes complete_payment, and forcing
            // void_all_close returns code 2354 while the payment stands; once payment 0 is voided
            // the same step closes the ticket.
            PartialPay(3000, 1000);
            Assert.Equal("complete_payment", _agent.Post("/gmp3/handle-recovery", new { mode = "analyze" })["recovery_oneri"]);
            Dictionary<string, object> blocked = _agent.Post("/gmp3/handle-recovery", new { mode = "execute", adim = "void_all_close" });
            Assert.Equal(2354L, Num(blocked, "code"));
            Assert.True((bool)blocked["has_open"]);

            _agent.Post("/gmp3/void-payment", new { payment_index = 0 });
            Dictionary<string, object> done = _agent.Post("/gmp3/handle-recovery", new { mode = "execute", adim = "void_all_close" });
            Assert.True((bool)done["ok"], (string)done["message"]);
            Assert.False((bool)done["has_open"]);
        }

        [Fact]
        public void Rule_HandleRecovery_UnpaidTicketIsNotClosedWithoutMf()
        {
            // print_mf_close on an unpaid ticket fails in FP3_Close and the ticket stays open; the
            // last void_all_close shows it can still be recovered.
            StartTicketWithItem(500, 1);
            Dictionary<string, object> print = _agent.Post("/gmp3/handle-recovery", new { mode = "execute", adim = "print_mf_close" });
            Assert.False((bool)print["ok"]);
            Assert.Contains("FP3_Close", (string)print["message"]);
            Assert.True((bool)print["has_open"]);
            Assert.True((bool)_agent.Post("/gmp3/handle-recovery", new { mode = "execute", adim = "void_all_close" })["ok"]);
        }

        [Fact]
        public void Rule_Pay_A910ModelTakesTheStepByStepPath()
        {
            // The model is set back to ide280 before any assert, so a failed check does not leave
            // later tests on a910sf; 2 × 300 + 1200 = 1800 is paid by card in one part.
            _agent.Post("/gmp3/config", new { baglanti_modu = "usb", com_port = "COM4", model = "a910sf" });
            Dictionary<string, object> r = _agent.Post("/gmp3/pay", new
            {
                total_kurus = 1800,
                items = new[] { Item("SU", 1, 300, 2), Item("KEK", 1, 1200, 1) },
                payments = new[] { Payment(1800, 4) }
            });
            _agent.Post("/gmp3/config", new { baglanti_modu = "usb", com_port = "COM4", model = "ide280" });
            Assert.Equal("odeme basarili", r["message"]);
            Assert.Equal(1800L, Num(r, "total_receipt"));
        }

        [Fact]
        public void Rule_Pay_IskontoAmountMustMeetTheTotal()
        {
            // 2 × 1000 = 2000 less an amount iskonto of 4.00 lira (400 kurus) is 1600, not the
            // requested 1500, so the pay is refused and no ticket is left open.
            object body = new
            {
                total_kurus = 1500,
                items = new[] { Item("SU", 1, 1000, 2) },
                iskonto = new { mode = "amount", value = 4.00 },
                payments = new[] { Payment(1500, 1) }
            };
            Dictionary<string, object> r = _agent.Post("/gmp3/pay", body);
            Assert.Contains("iskonto sonrasi fis toplami (1600 kurus) istenen total (1500 kurus) ile uyusmuyor", (string)r["message"]);
            Assert.False(_agent.HasOpenTicket());
        }

        [Fact]
        public void Rule_Pay_ItemFiguresMustAgree()
        {
            // line_total_kurus is checked against unit price × count: 300 × 3 = 900, not 1000; the
            // message numbers the line from 1.
            Dictionary<string, object> r = _agent.Post("/gmp3/pay", new
            {
                total_kurus = 1000,
                items = new[] { new { name = "SU", kdv_oran = 1, unit_price_kurus = 300, count = 3, line_total_kurus = 1000 } },
                payments = new[] { Payment(1000, 1) }
            });
            Assert.Contains("Kalem #1: birim fiyat x adet (900 kurus) satir toplami (1000 kurus) ile uyusmuyor", (string)r["message"]);
            Assert.False(_agent.HasOpenTicket());
        }

        [Fact]
        public void Rule_Pay_KdvOutsideAllowedList()
        {
            // 18 is outside the register's allowed list; the message names the allowed 1,10,20,
            // and the reply reports voided, whereas the figure checks above are only shown to
            // leave no ticket open.
            Dictionary<string, object> r = _agent.Post("/gmp3/pay",
                new { total_kurus = 1000, items = new[] { Item("X", 18, 1000, 1) }, payments = new[] { Payment(1000, 1) } });
            Assert.Contains("KDV %18 cihaz AllowedKDV listesinde yok (izinli: 1,10,20)", (string)r["message"]);
            Assert.True((bool)r["voided"]);
        }

        [Fact]
        public void Rule_Pay_KeepOpenTicketThenPaymentsOnlyFinishes()
        {
            // Pays 2000 of 5000 and keeps the ticket; the second call sends only the 3000 rest
            // with payments_only and resume_open_ticket, no items, and total_payment 2000 + 3000 =
            // 5000 closes it.
            Dictionary<string, object> partial = PartialPay(5000, 2000);
            Assert.Equal("kismi odeme - acik fis devam", partial["message"]);
            Assert.Equal(3000L, Num(partial, "remaining_kurus"));
            Dictionary<string, object> rest = _agent.Post("/gmp3/pay",
                new { total_kurus = 3000, payments_only = 1, resume_open_ticket = 1, payments = new[] { Payment(3000, 4) } });
            Assert.Equal("odeme basarili", rest["message"]);
            Assert.Equal(5000L, Num(rest, "total_payment"));
            Assert.False(_agent.HasOpenTicket());

            // Resuming when no ticket is open is refused, and no new ticket is started.
            Dictionary<string, object> none = _agent.Post("/gmp3/pay",
                new { total_kurus = 3000, resume_open_ticket = 1, payments = new[] { Payment(3000, 1) } });
            Assert.Contains("cihazda acik fis yok", (string)none["message"]);
            Assert.False(_agent.HasOpenTicket());
        }

        [Fact]
        public void Rule_Pay_MealVoucherOnInfoReceiptAndTaxFree()
        {
            // An info receipt with invoice data paid by a type 8 meal voucher, echoed as type 8 in
            // payments_out; then a diplomatic tax-free receipt in the shorthand form, with
            // total_kurus and payment_type and no items.
            Dictionary<string, object> info = _agent.Post("/gmp3/pay", new
            {
                total_kurus = 1000,
                fis_tipi = "bilgi_fisi",
                invoice_info = new { CustomerName = "ACME", VKN = "1234567890" },
                items = new[] { Item("YEMEK", 1, 1000, 1) },
                payments = new[] { Payment(1000, 8) }
            });
            Assert.Equal("odeme basarili", info["message"]);
            Assert.Equal(8L, Num(JsonUtil.GetObjectList(info, "payments_out")[0], "payment_type"));
            Dictionary<string, object> taxFree = _agent.Post("/gmp3/pay",
                new { total_kurus = 500, fis_tipi = "diplomatik", taxfree_info = new { BuyerName = "JOHN" }, payment_type = 1 });
            Assert.Equal("odeme basarili", taxFree["message"]);
        }

        [Fact]
        public void Rule_Pay_PaymentRefusedAfterPartIsTaken_KeepsTicketForResume()
        {
            // The 1000 cash part is taken, then the meal voucher naming vas_app_id 999 is refused;
            // because part is already paid, the ticket stays open with 2000 − 1000 = 1000
            // remaining and resume_open_ticket set for a later payments-only call.
            Dictionary<string, object> r = _agent.Post("/gmp3/pay", new
            {
                total_kurus = 2000,
                items = new[] { Item("SU", 1, 2000, 1) },
                payments = new object[] { Payment(1000, 1), new { amount_kurus = 1000, payment_type = 8, vas_app_id = 999 } }
            });
            Assert.False((bool)r["ok"]);
            Assert.True((bool)r["resume_open_ticket"]);
            Assert.Equal(1000L, Num(r, "remaining_kurus"));
            Assert.True(_agent.HasOpenTicket());
        }

        [Fact]
        public void Rule_Pay_PaymentsMustAddUpToTotal()
        {
            // 1000 + 1500 = 2500 falls short of 3000 and, without keep_open_ticket, is refused;
            // the second call shows keep_open_ticket does not allow overpaying, since 3500 over
            // 3000 is refused too, and neither leaves a ticket open.
            Dictionary<string, object> r = _agent.Post("/gmp3/pay", new
            {
                total_kurus = 3000,
                items = new[] { Item("SU", 1, 1000, 3) },
                payments = new[] { Payment(1000, 1), Payment(1500, 4) }
            });
            Assert.Equal("payments toplami (2500 kurus) total (3000 kurus) ile uyusmuyor.", r["message"]);
            Dictionary<string, object> over = _agent.Post("/gmp3/pay",
                new { total_kurus = 3000, keep_open_ticket = 1, payments = new[] { Payment(3500, 1) } });
            Assert.Equal("payments toplami (3500 kurus) total (3000 kurus) ustunde.", over["message"]);
            Assert.False(_agent.HasOpenTicket());
        }

        [Fact]
        public void Rule_SupervisorPasswordRequired()
        {
            // With no body, departman-senkron is refused for the missing password; report-z
            // without one fails in FP3_FunctionReports.
            Assert.Contains("supervisor_password zorunlu", (string)_agent.Post("/gmp3/departman-senkron")["message"]);
            Dictionary<string, object> z = _agent.Post("/gmp3/report-z");
            Assert.False((bool)z["ok"]);
            Assert.Contains("FP3_FunctionReports", (string)z["message"]);
        }

        [Fact]
        public void Rule_VoidOpen_PartialPaymentIsVoidedFirst()
        {
            // Unlike forcing void_all_close through handle-recovery, void-open voids the 1500
            // partial payment first, so a ticket with money on it still closes.
            PartialPay(4000, 1500);
            Dictionary<string, object> v = _agent.Post("/gmp3/void-open");
            Assert.Equal("acik fis iptal edildi ve kapatildi", v["message"]);
            Assert.False(_agent.HasOpenTicket());
        }
    }
}
