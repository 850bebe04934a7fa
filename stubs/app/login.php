<?php echo "Brisadex POS: login page (stand-in for the web app)";
