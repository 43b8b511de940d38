public class PartModule { }
