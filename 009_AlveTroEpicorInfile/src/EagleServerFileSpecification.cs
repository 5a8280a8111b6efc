/*
 * Holds an SCO and a Linux layout for one file. CurrentVersion returns LinuxVersion when the
 * constructor string starts with 'L' and SCOVersion otherwise, and Override is always false.
 */
using System;







namespace AlveTro.Epicor.Infile;



public class EagleServerFileSpecification
{
    private readonly string LinuxorSCO;

    public EagleServerFileSpecification(string LorS)
    {
        LinuxorSCO = LorS;
    }

    public EagleFileSpecification CurrentVersion => LinuxorSCO.StartsWith('L') ? this.LinuxVersion : this.SCOVersion;


    public EagleFileSpecification LinuxVersion { get; set; }
    public bool Override => false;
    public EagleFileSpecification SCOVersion { get; set; }
}
