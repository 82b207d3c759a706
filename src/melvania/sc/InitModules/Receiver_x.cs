/*
 * Abstract base for receiver builders with two helpers. Each helper adds a station from its
 * description, attaches a high-voltage block with an HVrec_Set parameter at address 0 and
 * registers it in the HighVoltageRec role. The overridable 16 variant also adds measurement
 * signals chosen by the station's CBUS_ID.
 */
namespace melvania.sc.InitModules
{
    using System.Collections;

    using melvania.lib.Interfaces;
    using melvania.sc.HWCore;
    using melvania.sc.ScanLib;


    public abstract class Receiver_x : CBUSModuleBuilder
    {
        public Receiver_x(CBUSMapper _map, IModuleDescription moddescr) : base(_map, moddescr)
        {
        }


        protected virtual void CreateHiVoltage16(IStationDescription prm )
        {
            CBUSStation qs = AddCBUS_Station(prm);
            CBUSFunctionalBlock hvfb = new HiVoltage16(qs);
            AddCBUSHParameter(new CbusPrmE16(CBUSParams.HVrec_Set, hvfb, 0));
            manager.Fblocks.AddFunctionalBlock(FBRole.HighVoltageRec, hvfb);
            // The ID checks are separate ifs, but the IDs differ, so at most one branch runs and
            // any other ID gets no signals. IDs 60 and 61 add the same four signals except for the
            // last argument of Photocurrent 1: 2.0040080160320644 for 60 versus 10 for 61.
            if (qs.CBUS_ID == 60)  //BImark10
            {
                Cygnal.AddI(new CygnalADC("Receiver", qs, 14, 6.98e-06, 0.0, 0.0));
                Cygnal.AddU(new CygnalADC("Receiver", qs, 15, 0.000192, 0.0, 0.0));
                Cygnal.AddI(new CygnalADC("Photocurrent 0", qs, 7, 0, 2.50, 200.40080160320642));
                Cygnal.AddI(new CygnalADC("Photocurrent 1", qs, 8, 0, 2.50, 2.0040080160320644));
            }
            if (qs.CBUS_ID == 61) //BImark21
            {
                Cygnal.AddI(new CygnalADC("Receiver", qs, 14, 6.98e-06, 0.0, 0.0));
                Cygnal.AddU(new CygnalADC("Receiver", qs, 15, 0.000192, 0.0, 0.0));
                Cygnal.AddI(new CygnalADC("Photocurrent 0", qs, 7, 0, 2.50, 200.40080160320642));
                Cygnal.AddI(new CygnalADC("Photocurrent 1", qs, 8, 0, 2.50, 10));
            }

            if (qs.CBUS_ID == 83) // BImark10N
            {
                // IDs 83 and 87 each add only Photocurrent 0, through CygnalADC24 and CygnalADC24B
                // respectively, with the optional parameter table. ht is null whenever
                // OptionalParameters() returns something other than a Hashtable.
                Hashtable ht = prm.OptionalParameters() as Hashtable;
                Cygnal.AddI(new CygnalADC24("Photocurrent 0", qs, ht, 7, 0, 2.50, 200.40080160320642));
            }
            if (qs.CBUS_ID == 87) // BImarkb420
            {
                Hashtable ht = prm.OptionalParameters() as Hashtable;
                Cygnal.AddI(new CygnalADC24B("Photocurrent 0",qs, ht,7,0, 2.5, 200.40080160320642));
            }
         
        }

        protected void CreateHiVoltage12(IStationDescription sect)
        {
            CBUSStation hvrec = AddCBUS_Station(sect);
            CBUSFunctionalBlock hvfb = new HiVoltage12(hvrec);

            AddCBUSHParameter(new CbusPrmE12(CBUSParams.HVrec_Set, hvfb, 0));
            manager.Fblocks.AddFunctionalBlock(FBRole.HighVoltageRec, hvfb);
        }
    }
}
