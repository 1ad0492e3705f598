/// <summary>
/// Twenty values, none of which is referenced by the code shown.
/// </summary>
public enum Hobby
{
    feesten,
    eten,
    slapen,
    rotsbeklimmen,
    parachutespringen,
    lezen,
    schrijven,
    schaken,
    breien,
    verven,
    tekenen,
    schilderen,
    karate,
    houtbewerken,
    automontage,
    meditatie,
    zonnen,
    jagen,
    klussen,
    tuinieren
}
