<?php echo "Brisadex POS: setup page (stand-in for the web app installer)";
