// Stand-in for Eto.Forms (the UI toolkit Krill's panels use); see README "Stand-ins".
namespace Eto.Forms;
